#!/usr/bin/env python3
# Stand-in for the Alimtalk (Kakao bizmsg-style) send API, on loopback only: POST a JSON array of
# messages ({message_type, phn, profile, msg, tmplId, ...}, header userid = the API key) and get one
# answer per message: {"code":"success","data":{"phn":...,"msgid":...},"message":"K000"}, or code
# "fail" with message NoMatchedTemplate for a tmplId not in TEMPLATES (when given: the templates
# registered for the profile) or NoSendAvailable for a number ending in 0000. A body that is not JSON
# gets 400. Each message received is appended as one JSON line (with the userid header) to the log file;
# a GET answers that file.
# Usage: talk.py PORT LOGFILE [TEMPLATES,...]   (start.sh: port 8600+SLOT, log runN/talk.log)
import json, sys, uuid
from http.server import BaseHTTPRequestHandler, HTTPServer

port, log = int(sys.argv[1]), sys.argv[2]
templates = sys.argv[3].split(',') if len(sys.argv) > 3 else None

class Talk(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        try:
            msgs = json.loads(body.decode('utf-8'))
            msgs = msgs if isinstance(msgs, list) else [msgs]
        except ValueError:
            return self.reply(400, {'code': 'fail', 'message': 'bad json'})
        out = []
        with open(log, 'a', encoding='utf-8') as f:
            for m in msgs:
                f.write(json.dumps(dict(m, userid=self.headers.get('userid')), ensure_ascii=False) + '\n')
                phn = str(m.get('phn', ''))
                err = 'NoMatchedTemplate' if templates and m.get('tmplId') not in templates else 'NoSendAvailable' if phn.endswith('0000') else None
                ok = err is None
                out.append({'code': 'success' if ok else 'fail', 'message': err or 'K000',
                            'data': {'phn': phn, 'msgid': uuid.uuid4().hex[:20] if ok else None}})
        self.reply(200, out)

    def do_GET(self):
        try:
            data = open(log, 'rb').read()
        except OSError:
            data = b''
        self.send_response(200)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def reply(self, status, obj):
        data = json.dumps(obj).encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *a):
        pass

HTTPServer(('127.0.0.1', port), Talk).serve_forever()
