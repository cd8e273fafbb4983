#!/usr/bin/env python3
"""Stand-in for the product's servers on 127.0.0.1: the update servers (/update/NAME and
/preprod/NAME serve WebCompanion.zip and SearchModule.zip, made from the stand-in program copied
under the package's program names), the feature flags (/flags) and the statistics server
(/report, each report appended as a line to the reports file)."""
import argparse, io, json, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PROGRAMS = {
    "WebCompanion.zip": ["Application/WebCompanion.exe", "Application/WCSearchService.exe", "Application/WCVPNService.exe",
                         "Application/Drivers/VPNDriverTool.exe", "Service/DCIService.exe"],
    "SearchModule.zip": ["SearchModule/SearchModule.exe"],
}


def package(names, program):
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w") as archive:
        for name in names:
            archive.writestr(name, program)
    return data.getvalue()


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--program", required=True, help="the stand-in program, StandInApp.exe")
    parser.add_argument("--reports", required=True)
    parser.add_argument("--web-protection", action="store_true")
    options = parser.parse_args()
    program = open(options.program, "rb").read()
    packages = {name: package(names, program) for name, names in PROGRAMS.items()}
    flags = json.dumps({"IsWebProtection": options.web_protection}).encode()

    class Handler(BaseHTTPRequestHandler):
        def answer(self, body, status=200):
            self.send_response(status)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def do_GET(self):
            parts = self.path.split("?")[0].strip("/").split("/")
            if parts[0] in ("update", "preprod") and len(parts) == 2 and parts[1] in packages:
                self.answer(packages[parts[1]])
            elif parts[0] == "flags":
                self.answer(flags)
            else:
                self.answer(b"", 404)

        def do_POST(self):
            body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
            with open(options.reports, "a") as reports:
                reports.write(body + "\n")
            self.answer(b"")

    ThreadingHTTPServer(("127.0.0.1", options.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
