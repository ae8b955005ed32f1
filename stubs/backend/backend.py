#!/usr/bin/env python3
# Stand-in for the SelbeRia backend (a server that commands the agents): it is not a rebuild of it.
# Answers each POST from the reply rules in REPLIES (every *.json file there: a list of rules
# {"path": "/api/x", "match": {"field": "value"}, "reply": <JSON or text> | "reply_file": "name" | "reply_caller": true}),
# the first rule whose path and match fit the request wins; unmatched requests get 404.
# Every request is recorded as one JSON line in RECORD. Usage: backend.py PORT REPLIES RECORD
import glob, json, os, sys, time
from http.server import HTTPServer, BaseHTTPRequestHandler

port, replies_dir, record_path = int(sys.argv[1]), sys.argv[2], sys.argv[3]


def load_rules():
    rules = []
    for name in sorted(glob.glob(os.path.join(replies_dir, "*.json"))):
        with open(name) as f:
            rules.extend(json.load(f))
    return rules


def fits(rule, path, body):
    if rule["path"] != path:
        return False
    match = rule.get("match", {})
    return all(isinstance(body, dict) and str(body.get(k)) == str(v) for k, v in match.items())


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8", "replace")
        try:
            body = json.loads(raw)
        except ValueError:
            body = raw
        with open(record_path, "a") as f:
            f.write(json.dumps({"time": time.strftime("%Y-%m-%dT%H:%M:%S"), "path": self.path, "body": body}) + "\n")
        rule = next((r for r in load_rules() if fits(r, self.path, body)), None)
        if rule is None:
            text, status = "no reply for " + self.path, 404
        elif rule.get("reply_caller"):
            text, status = self.client_address[0], 200
        elif "reply_file" in rule:
            with open(os.path.join(replies_dir, rule["reply_file"])) as f:
                text, status = f.read(), 200
        else:
            reply = rule.get("reply", "")
            text, status = reply if isinstance(reply, str) else json.dumps(reply), 200
        data = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")  # else a client may send its next request on this closed socket
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", port), Handler).serve_forever()
