#!/usr/bin/env python3
"""Stand-in for the update server (updates.example), which cannot be had here.

It serves the version list that checkVersion downloads and answers the IMKeyDelivery
web service's ReportInstallResult SOAP call. The program reaches it as its HTTP proxy
(http_proxy=http://127.0.0.1:PORT), so requests arrive with the absolute URL as path.

usage: update_server.py PORT VERSIONS_FILE REPORTS_FILE
Each report is appended to REPORTS_FILE as one tab-separated line:
NatCode, ClinSysID, InstallerVersion, Result, InstallMessage.
"""
import sys
import xml.etree.ElementTree as ET
from http.server import HTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit

VERSIONS_PATH = "/EvmeriaIMWebsite/Installers/EvmeriaIMUpdateVersions.txt"
SERVICE_PATH = "/EvmeriaIMWebsite/IMKeyDelivery.asmx"
NS = "http://tempuri.org/"
FIELDS = ["NatCode", "ClinSysID", "InstallerVersion", "Result", "InstallMessage"]


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body, content_type):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if urlsplit(self.path).path != VERSIONS_PATH:
            return self.reply(404, "not found", "text/plain")
        with open(self.server.versions_file, encoding="utf-8") as f:
            self.reply(200, f.read(), "text/plain")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        call = None
        if urlsplit(self.path).path == SERVICE_PATH:
            call = ET.fromstring(body).find(".//{%s}ReportInstallResult" % NS)
        if call is None:
            return self.reply(404, "not found", "text/plain")
        values = [(call.findtext("{%s}%s" % (NS, name)) or "").replace("\t", " ").replace("\n", " ")
                  for name in FIELDS]
        with open(self.server.reports_file, "a", encoding="utf-8") as f:
            f.write("\t".join(values) + "\n")
        answer = "Report received: %s (ClinSysID %s), %s, Result=%s" % tuple(values[:4])
        self.reply(200, '<?xml version="1.0" encoding="utf-8"?>'
                   '<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body>'
                   '<ReportInstallResultResponse xmlns="%s"><ReportInstallResultResult>%s'
                   '</ReportInstallResultResult></ReportInstallResultResponse></soap:Body></soap:Envelope>'
                   % (NS, answer.replace("&", "&amp;").replace("<", "&lt;")), "text/xml; charset=utf-8")


if __name__ == "__main__":
    server = HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.versions_file, server.reports_file = sys.argv[2], sys.argv[3]
    server.serve_forever()
