#!/usr/bin/env python3
"""Stand-in for the vendor's licence server (the API class's /api calls): it always refuses.

    python3 stubs/vendor/server.py [--port 18088]

Every call is answered with HTTP 403 and JSON that API reads as a refusal, with a message that the
licence dialog shows: a DEMO licence is not created, a licence file is not handed out, an instance
is not registered. The program therefore keeps its DEMO limits. Point the program at it with the
appSetting ApiUrl=http://127.0.0.1:PORT/api.
"""
import argparse
import json
import re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSALS = [
    (r"/api/order/demo", "ERROR", "Serwer licencji odmówił utworzenia licencji DEMO."),
    (r"/api/[^/]+/licence/get-file", "LICENCE_NOT_FOUND", "Serwer licencji nie wydał licencji dla tego klucza."),
    (r"/api/[^/]+/licence/renew", "LICENCE_NOT_FOUND", "Serwer licencji odmówił odnowienia licencji."),
    (r"/api/[^/]+/instance/register/[^/]*", "INSTANCE_NOT_REGISTERED", "Serwer licencji odmówił rejestracji instancji."),
    (r"/api/[^/]+/instance/unregister/[^/]*", "INSTANCE_NOT_REGISTERED", "Serwer licencji odmówił wyrejestrowania instancji."),
    (r"/api/[^/]+/application/latest-version", "ERROR", "Serwer licencji odmówił podania wersji programu."),
    (r"/api/[^/]+/issue/report", "ERROR", "Serwer licencji odmówił przyjęcia zgłoszenia."),
]


class Handler(BaseHTTPRequestHandler):
    def log_message(self, format, *args):
        pass

    def refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        path = self.path.split("?")[0]
        status, message = next(((s, m) for p, s, m in REFUSALS if re.fullmatch(p, path)), ("ERROR", "Serwer licencji odmówił obsługi żądania."))
        data = json.dumps({"status": status, "message": message}, ensure_ascii=False).encode("utf-8")
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_GET = refuse
    do_POST = refuse


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=18088)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("Vendor licence server stand-in (always refuses) on http://127.0.0.1:%d/api" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
