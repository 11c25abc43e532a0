#!/usr/bin/env python3
# Stand-in for the library's OPAC search service, as OpacMetadataRepository reads it: a GET whose
# query holds query/body "(IN id)", iddb and length gets result/entry/UNIMARC for each record whose
# 001 is that id, one entry element per field line.
# Usage: opac.py PORT DATABASE_ID RECORDS_FILE (records of "TAG contents" lines, parted by a blank line)
import re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
from xml.sax.saxutils import escape

port, iddb, path = int(sys.argv[1]), sys.argv[2], sys.argv[3]
with open(path, encoding="utf-8") as f:
    records = [r.splitlines() for r in re.split(r"\n\s*\n", f.read().strip())]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        query = {k: v[0] for k, v in parse_qs(urlsplit(self.path).query).items()}
        match = re.fullmatch(r"\(IN (.*)\)", query.get("query/body", ""))
        found = [r for r in records if match and query.get("iddb") == iddb and "001 " + match[1] in r]
        found = found[:int(query.get("length", len(found)))]
        body = "<response><result>%s</result></response>" % "".join(
            "<entry><UNIMARC>%s</UNIMARC></entry>" % "".join("<entry>%s</entry>" % escape(line) for line in r)
            for r in found)
        data = body.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


ThreadingHTTPServer(("localhost", port), Handler).serve_forever()
