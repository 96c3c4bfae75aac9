#!/usr/bin/env python3
# Stand-in for the update web service that config.ini's webserviceserver points at.
# Usage: python3 updateserver.py PORT FOLDER   (listens on 127.0.0.1:PORT)
# FOLDER holds zip files, a subfolder per section (framework, phonedll, driver, phonetips),
# listed when the server starts. POST update/ answers a JSON object, a property per section,
# each {"filelist":[{"readableid","url","checksum","size"}]} (checksum: upper-case hex MD5;
# framework entries have no readableid); GET serves the files themselves.
import hashlib
import json
import os
import sys
from functools import partial
from http.server import HTTPServer, SimpleHTTPRequestHandler

SECTIONS = ("framework", "phonedll", "driver", "phonetips")


def listSections(folder, baseUrl):
    answer = {}
    for section in SECTIONS:
        filelist = []
        sectionDir = os.path.join(folder, section)
        for name in sorted(os.listdir(sectionDir)) if os.path.isdir(sectionDir) else []:
            with open(os.path.join(sectionDir, name), "rb") as f:
                data = f.read()
            entry = {"url": baseUrl + section + "/" + name, "checksum": hashlib.md5(data).hexdigest().upper(), "size": len(data)}
            if section != "framework":
                entry["readableid"] = os.path.splitext(name)[0]
            filelist.append(entry)
        answer[section] = {"filelist": filelist}
    return answer


class UpdateHandler(SimpleHTTPRequestHandler):
    answer = b""

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        try:
            request = json.loads(body)
        except ValueError:
            request = None
        if self.path.rstrip("/") != "/update" or not isinstance(request, dict) or "client" not in request:
            self.send_error(400)
            return
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(self.answer)))
        self.end_headers()
        self.wfile.write(self.answer)


def main():
    port, folder = int(sys.argv[1]), os.path.abspath(sys.argv[2])
    UpdateHandler.answer = json.dumps(listSections(folder, "http://127.0.0.1:%d/" % port)).encode()
    HTTPServer(("127.0.0.1", port), partial(UpdateHandler, directory=folder)).serve_forever()


if __name__ == "__main__":
    main()
