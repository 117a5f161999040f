using System.Text.Json.Serialization;
using System.Collections.Generic;
using SyleLio.Data;

namespace SyleLio
{
	[JsonSourceGenerationOptions(
		PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true)]
	[JsonSerializable(typeof(User))]
	[JsonSerializable(typeof(DesktopTokenRequest))]
	[JsonSerializable(typeof(Product))]
	[JsonSerializable(typeof(List<Product>))]
	[JsonSerializable(typeof(string))]
	public partial class AppJsonSerializerContext : JsonSerializerContext { }
}
