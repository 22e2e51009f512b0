#!/usr/bin/env python3
# Stand-in for the GitHub releases API on loopback: serves releases/latest for the tag given on the
# command line, with the asset file from a folder, its SHA-256 digest (or a wrong one with --bad-digest).
import hashlib, http.server, json, os, sys
folder, tag, port = sys.argv[1], sys.argv[2], int(sys.argv[3])
asset = "Project-Gamma-Setup.exe"
class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        data = open(os.path.join(folder, asset), "rb").read()
        if self.path.endswith("/releases/latest"):
            digest = "0" * 64 if "--bad-digest" in sys.argv else hashlib.sha256(data).hexdigest()
            body = json.dumps({"tag_name": "v" + tag, "assets": [{"name": asset, "digest": "sha256:" + digest,
                "browser_download_url": "http://127.0.0.1:%d/download/%s" % (port, asset)}]}).encode()
        elif self.path == "/download/" + asset: body = data
        else: self.send_error(404); return
        self.send_response(200); self.send_header("Content-Length", str(len(body))); self.end_headers(); self.wfile.write(body)
http.server.HTTPServer(("127.0.0.1", port), Handler).serve_forever()
