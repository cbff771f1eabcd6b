#!/usr/bin/env python3
"""Stand-in for the crash collector that VeldeMex posts reports to (CrashUrl in VeldeMex.ini).
Stores each posted report, and its gzipped dump when there is one, in FOLDER; answers "ok" for a report it stored.
Usage: crash_collector.py PORT FOLDER"""
import email, email.policy, http.server, os, sys, time

port, folder = int(sys.argv[1]), sys.argv[2]


class Collector(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers["Content-Length"]))
        msg = email.message_from_bytes(b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + body,
                                       policy=email.policy.HTTP)
        parts = {p.get_param("name", header="content-disposition"): p.get_payload(decode=True) for p in msg.iter_parts()}
        stored = parts.get("report", b"").startswith(b"VelviRioCrash=1")
        if stored:
            name = os.path.join(folder, "report_%d" % time.time_ns())
            with open(name + ".txt", "wb") as f:
                f.write(parts["report"])
            if "dump" in parts:
                with open(name + ".dmp.gz", "wb") as f:
                    f.write(parts["dump"])
        reply = b"ok" if stored else b"rejected"
        self.send_response(200)
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)


os.makedirs(folder, exist_ok=True)
http.server.HTTPServer(("127.0.0.1", port), Collector).serve_forever()
