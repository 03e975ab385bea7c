// Stand-in for the WhatsApp engine that MainForm starts as `node server.js`. The real engine drives
// WhatsApp Web through a browser; this one keeps its sessions in memory, draws each session's random
// pairing code as a QR image with the qrcode package, and takes the phone's part through
// POST /api/scan/:sessionId. Sending prints the message to stdout instead of delivering it.
const http = require('http');
const crypto = require('crypto');
const QRCode = require('qrcode');

const port = Number(process.env.PORT) || 3001;
// What /api/sessions lists, one flat object a session: sessionId, status, then pushname and phone.
const sessions = new Map();
const qrCodes = new Map();

// The real engine needs a few seconds to open WhatsApp Web before it has a QR code to show.
const STARTUP_MS = 3000;

function connect(body) {
  const id = body.sessionId;
  if (!id) return { success: false, error: 'sessionId is required' };
  const session = { sessionId: id, status: 'connecting' };
  sessions.set(id, session);
  qrCodes.delete(id);
  setTimeout(async () => {
    if (sessions.get(id) !== session) return;
    const code = crypto.randomBytes(16).toString('hex');
    qrCodes.set(id, await QRCode.toDataURL(code));
    session.status = 'waiting_scan';
  }, STARTUP_MS);
  return { success: true, sessionId: id, status: session.status };
}

function scan(id, body) {
  const session = sessions.get(id);
  if (!session || session.status !== 'waiting_scan') {
    return { success: false, error: "Session '" + id + "' has no QR code waiting for a scan" };
  }
  const phone = String(body.phone || '').replace(/\D/g, '');
  if (!body.pushname || !phone) return { success: false, error: 'pushname and phone are required' };
  qrCodes.delete(id);
  Object.assign(session, { status: 'ready', pushname: body.pushname, phone: phone });
  console.log("Session '" + id + "' connected as " + body.pushname + ' (+' + phone + ')');
  return { success: true, sessionId: id, status: session.status };
}

function send(body) {
  const session = sessions.get(body.sessionId);
  if (!session) return { success: false, error: "Session '" + body.sessionId + "' not found" };
  if (session.status !== 'ready') {
    return { success: false, error: "Session '" + body.sessionId + "' is not connected (status: " + session.status + ')' };
  }
  if (!body.phone || !body.message) return { success: false, error: 'phone and message are required' };
  console.log("Session '" + body.sessionId + "' sent to " + body.phone + ': ' + body.message);
  return { success: true, sessionId: body.sessionId, phone: body.phone };
}

function route(method, path, body) {
  let m;
  if (method === 'GET' && path === '/api/sessions') return { success: true, sessions: [...sessions.values()] };
  if (method === 'GET' && (m = path.match(/^\/api\/qr\/([^/]+)$/))) {
    const id = decodeURIComponent(m[1]);
    return qrCodes.has(id) ? { success: true, qr: qrCodes.get(id) } : { success: false, error: "No QR code for session '" + id + "'" };
  }
  if (method === 'POST' && path === '/api/connect') return connect(body);
  if (method === 'POST' && path === '/api/disconnect') {
    qrCodes.delete(body.sessionId);
    return sessions.delete(body.sessionId) ? { success: true, sessionId: body.sessionId } : { success: false, error: "Session '" + body.sessionId + "' not found" };
  }
  if (method === 'POST' && path === '/api/send') return send(body);
  if (method === 'POST' && (m = path.match(/^\/api\/scan\/([^/]+)$/))) return scan(decodeURIComponent(m[1]), body);
  return null;
}

http.createServer((req, res) => {
  let text = '';
  req.on('data', (chunk) => { text += chunk; });
  req.on('end', () => {
    let body = {};
    try { body = JSON.parse(text || '{}'); } catch (e) { body = {}; }
    const result = route(req.method, req.url.split('?')[0], body);
    res.writeHead(result ? 200 : 404, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify(result || { success: false, error: 'Not found' }));
  });
}).listen(port, () => {
  console.log('WhatsApp engine stand-in listening on port ' + port);
});
