// A stand-in for Google's Apps Script web-app host and its Calendar service, for runs on this
// machine only; not Google's code. It is an HTTP proxy on 127.0.0.1 that answers CONNECT by ending
// TLS itself with a throwaway self-signed certificate (made with openssl at start and kept in memory only). A POST to
// https://script.google.com/macros/s/<id>/exec runs the script file's doPost(e) in a node vm, with
// stand-ins for the CalendarApp and ContentService members the relay script calls, backed by a JSON
// data file; like the real host it answers 302 to script.googleusercontent.com, where a GET returns
// the script's output. The script and the data file are read anew for every request.
//
//   node server.js <port> <script.gs> <data.json>
//
// data.json: {"calendars": [{"id", "name", "primary", "events": [{"id", "title", "location",
//             "start", "end" (ms since 1970), "allDay", "myStatus" ("YES" | "NO" | …),
//             "transparency" ("OPAQUE" | "TRANSPARENT")}]}]}
'use strict';
const fs = require('fs');
const http = require('http');
const os = require('os');
const path = require('path');
const tls = require('tls');
const vm = require('vm');
const crypto = require('crypto');
const { execFileSync } = require('child_process');

const [port, scriptFile, dataFile] = process.argv.slice(2);
if (!dataFile) {
  console.error('usage: node server.js <port> <script.gs> <data.json>');
  process.exit(2);
}

const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'apps-script-'));
execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '1',
  '-keyout', path.join(dir, 'key.pem'), '-out', path.join(dir, 'cert.pem'),
  '-subj', '/CN=script.google.com', '-addext', 'subjectAltName=DNS:script.google.com,DNS:*.googleusercontent.com'],
  { stdio: 'ignore' });
const key = fs.readFileSync(path.join(dir, 'key.pem'));
const cert = fs.readFileSync(path.join(dir, 'cert.pem'));
fs.rmSync(dir, { recursive: true, force: true });

// Script output waiting to be fetched from the content host, by key.
const outputs = new Map();

function calendarApp(data) {
  const calendars = (data.calendars || []).map((c) => ({
    getId: () => c.id,
    getName: () => c.name,
    // Like the real service: every event that overlaps [start, end).
    getEvents: (start, end) => (c.events || [])
      .filter((e) => e.start < end.getTime() && e.end > start.getTime())
      .map((e) => ({
        getId: () => e.id,
        getTitle: () => e.title || '',
        getLocation: () => e.location || '',
        getStartTime: () => new Date(e.start),
        getEndTime: () => new Date(e.end),
        isAllDayEvent: () => !!e.allDay,
        getMyStatus: () => e.myStatus || 'OWNER',
        getTransparency: () => e.transparency || 'OPAQUE',
      })),
  }));
  return {
    getAllCalendars: () => calendars,
    getDefaultCalendar: () => calendars[(data.calendars || []).findIndex((c) => c.primary)],
    GuestStatus: { INVITED: 'INVITED', MAYBE: 'MAYBE', NO: 'NO', OWNER: 'OWNER', YES: 'YES' },
    EventTransparency: { OPAQUE: 'OPAQUE', TRANSPARENT: 'TRANSPARENT' },
  };
}

const contentService = {
  MimeType: { JSON: 'application/json', TEXT: 'text/plain' },
  createTextOutput(text) {
    return {
      text, mime: 'text/plain',
      setMimeType(m) { this.mime = m; return this; },
      getContent() { return this.text; },
    };
  },
};

function runScript(body, type) {
  const data = JSON.parse(fs.readFileSync(dataFile, 'utf8'));
  const context = vm.createContext({ CalendarApp: calendarApp(data), ContentService: contentService });
  vm.runInContext(fs.readFileSync(scriptFile, 'utf8'), context, { filename: scriptFile });
  return context.doPost({ postData: { contents: body, type, length: body.length }, parameter: {} });
}

// What the proxy's clients see once TLS is ended here.
const site = http.createServer((req, res) => {
  const host = (req.headers.host || '').split(':')[0];
  const url = new URL(req.url, 'https://' + host);
  if (host === 'script.google.com' && req.method === 'POST' && /^\/macros\/s\/[^/]+\/exec$/.test(url.pathname)) {
    const chunks = [];
    req.on('data', (c) => chunks.push(c));
    req.on('end', () => {
      let output;
      try {
        output = runScript(Buffer.concat(chunks).toString('utf8'), req.headers['content-type'] || '');
      } catch (err) {
        res.writeHead(500, { 'Content-Type': 'text/plain' });
        res.end('Script error: ' + err.message);
        return;
      }
      const id = crypto.randomBytes(12).toString('hex');
      outputs.set(id, output);
      res.writeHead(302, { Location: 'https://script.googleusercontent.com/macros/echo?user_content_key=' + id });
      res.end();
    });
    return;
  }
  const id = url.searchParams.get('user_content_key');
  if (host === 'script.googleusercontent.com' && req.method === 'GET' && outputs.has(id)) {
    const output = outputs.get(id);
    outputs.delete(id);
    res.writeHead(200, { 'Content-Type': output.mime + '; charset=utf-8' });
    res.end(output.getContent());
    return;
  }
  res.writeHead(404, { 'Content-Type': 'text/plain' });
  res.end('Not found');
});

const proxy = http.createServer((req, res) => {
  res.writeHead(405, { 'Content-Type': 'text/plain' });
  res.end('Only CONNECT is served');
});
proxy.on('connect', (req, socket, head) => {
  socket.write('HTTP/1.1 200 Connection Established\r\n\r\n');
  if (head && head.length) socket.unshift(head);
  const secure = new tls.TLSSocket(socket, { isServer: true, key, cert });
  secure.on('error', () => socket.destroy());
  site.emit('connection', secure);
});
proxy.listen(Number(port), '127.0.0.1', () => console.log('listening on 127.0.0.1:' + proxy.address().port));
