// Stand-in for the SMTP server that EmailService sends through (EmailSMTPServer, EmailSMTPPort).
// Speaks SMTP over TLS from the first byte (the smtp-server package does the protocol), accepts
// any login and keeps each message it receives as a file: OUT_DIR/mail/<n>.eml.
// Usage: node smtp.js PORT OUT_DIR KEY_FILE CERT_FILE (stubs/start.sh makes the certificate).
const fs = require('fs');
const path = require('path');
const { SMTPServer } = require('smtp-server');

const [port, outDir, keyFile, certFile] = process.argv.slice(2);
const mailDir = path.join(outDir, 'mail');
fs.mkdirSync(mailDir, { recursive: true });
let count = fs.readdirSync(mailDir).length;

const server = new SMTPServer({
  secure: true,
  key: fs.readFileSync(keyFile),
  cert: fs.readFileSync(certFile),
  onAuth(auth, session, callback) {
    callback(null, { user: auth.username });
  },
  onData(stream, session, callback) {
    const chunks = [];
    stream.on('data', (chunk) => chunks.push(chunk));
    stream.on('end', () => {
      count++;
      fs.writeFileSync(path.join(mailDir, `${count}.eml`), Buffer.concat(chunks));
      console.log(`smtp: message ${count} from ${session.envelope.mailFrom.address} to ${session.envelope.rcptTo.map((r) => r.address).join(', ')}`);
      callback();
    });
  },
});
server.on('error', (err) => console.error('smtp: ' + err.message));
server.listen(Number(port), '127.0.0.1', () => console.log(`smtp: listening on 127.0.0.1:${port}`));
