/*
 * Holds six boolean flags for a view; each setter stores the value and raises PropertyChanged with
 * that property's name, so bound controls refresh.
 */
using System.ComponentModel;

namespace SyleLio;

public class AppViewModel : INotifyPropertyChanged {
	public event PropertyChangedEventHandler PropertyChanged;
	public bool AllowImport {
		get => field;
		set {
			field = value;
			// The event fires on every assignment, even when the value is unchanged; with no
			// subscribers the null-conditional call does nothing.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllowImport)));
		}
	}
	public bool EnableImport {
		get => field;
		set {
			field = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnableImport)));
		}
	}
	public bool AllowBcf {
		get => field;
		set {
			field = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllowBcf)));
		}
	}
	public bool EnableBcf {
		get => field;
		set {
			field = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnableBcf)));
		}
	}
	/// <summary>
	/// Showing and hiding start true through the initializers, while the other four flags start
	/// false.
	/// </summary>
	public bool AllowShowing {
		get => field;
		set {
			field = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllowShowing)));
		}
	} = true;
	public bool AllowHiding {
		get => field;
		set {
			field = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllowHiding)));
		}
	} = true;
}
