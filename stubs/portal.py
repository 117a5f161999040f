#!/usr/bin/env python3
"""Stand-in for the melmeto portal's desktop sign-in (a sign-in service that can't be had here).

Signs in the one account given on the command line, through the authorization code flow with
PKCE that src/BrowserLogin.cs speaks:
  GET  /desktop/authorize  issues a one-time code and redirects back to redirect_uri
  POST /desktop/token      exchanges the code and its verifier for the user

  python3 stubs/portal.py [--port 5080] --name NAME --email EMAIL --organization ID

Started without --email, every sign-in is refused with error=access_denied.
"""
import argparse
import base64
import hashlib
import json
import secrets
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

codes = {}  # code -> (code_challenge, redirect_uri)
lock = threading.Lock()


class Portal(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/desktop/authorize":
            return self.answer(404, {"detail": "Not found."})
        query = {name: values[-1] for name, values in parse_qs(url.query).items()}
        redirect_uri, state = query.get("redirect_uri"), query.get("state", "")
        challenge = query.get("code_challenge")
        if not redirect_uri or not challenge or query.get("code_challenge_method") != "S256":
            return self.answer(400, {"detail": "redirect_uri, code_challenge and code_challenge_method=S256 are required."})
        if not args.email:
            params = {"state": state, "error": "access_denied",
                      "error_description": "No account is signed in at the portal."}
        else:
            code = secrets.token_urlsafe(32)
            with lock:
                codes[code] = (challenge, redirect_uri)
            params = {"code": code, "state": state}
        self.send_response(302)
        self.send_header("Location", redirect_uri + "?" + urlencode(params))
        self.send_header("Content-Length", "0")
        self.end_headers()

    def do_POST(self):
        if urlsplit(self.path).path != "/desktop/token":
            return self.answer(404, {"detail": "Not found."})
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            code, verifier, redirect_uri = body["code"], body["codeVerifier"], body["redirectUri"]
        except (ValueError, KeyError, TypeError):
            return self.answer(400, {"detail": "The token request is not valid."})
        with lock:
            issued = codes.pop(code, None)
        if issued is None:
            return self.answer(400, {"detail": "The sign-in code is unknown or already used."})
        digest = hashlib.sha256(str(verifier).encode("ascii", "replace")).digest()
        challenge = base64.urlsafe_b64encode(digest).rstrip(b"=").decode("ascii")
        if issued != (challenge, redirect_uri):
            return self.answer(400, {"detail": "The sign-in code does not match this client."})
        self.answer(200, {"name": args.name, "email": args.email, "organizationId": args.organization,
                          "authenticationToken": secrets.token_urlsafe(32)})

    def answer(self, status, document):
        data = json.dumps(document).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="Stand-in for the melmeto portal's desktop sign-in.")
    parser.add_argument("--port", type=int, default=5080)
    parser.add_argument("--name", default="")
    parser.add_argument("--email")
    parser.add_argument("--organization", default="")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Portal)
    print(f"portal stand-in listening on http://127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()
