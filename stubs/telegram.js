// Stand-in for the Telegram Bot API server that TelegramBotService reaches at the setting TGApiUrl.
// Answers POST /bot<token>/sendMessage as the Bot API does (ok, and the message with its id, the chat
// and the text) and keeps each message it receives as a file: OUT_DIR/telegram/<n>.json.
// Usage: node telegram.js PORT OUT_DIR
const fs = require('fs');
const http = require('http');
const path = require('path');

const [port, outDir] = process.argv.slice(2);
const messageDir = path.join(outDir, 'telegram');
fs.mkdirSync(messageDir, { recursive: true });
let count = fs.readdirSync(messageDir).length;

function answer(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}

http.createServer((req, res) => {
  let body = '';
  req.on('data', (chunk) => (body += chunk));
  req.on('end', () => {
    const match = /^\/bot([^/]+)\/(\w+)$/.exec(req.url.split('?')[0]);
    if (req.method !== 'POST' || !match) {
      return answer(res, 404, { ok: false, error_code: 404, description: 'Not Found' });
    }
    if (match[2] !== 'sendMessage') {
      return answer(res, 404, { ok: false, error_code: 404, description: 'Not Found: method not found' });
    }
    let request;
    try {
      request = req.headers['content-type']?.startsWith('application/json')
        ? JSON.parse(body)
        : Object.fromEntries(new URLSearchParams(body));
    } catch {
      return answer(res, 400, { ok: false, error_code: 400, description: 'Bad Request: invalid JSON' });
    }
    if (!request.chat_id || !request.text) {
      return answer(res, 400, { ok: false, error_code: 400, description: 'Bad Request: chat_id and text are required' });
    }
    count++;
    const message = {
      message_id: count,
      date: Math.floor(Date.now() / 1000),
      chat: { id: Number(request.chat_id), type: 'private' },
      text: request.text,
    };
    fs.writeFileSync(path.join(messageDir, `${count}.json`), JSON.stringify({ token: match[1], request, message }));
    console.log(`telegram: message ${count} to ${request.chat_id}`);
    answer(res, 200, { ok: true, result: message });
  });
}).listen(Number(port), '127.0.0.1', () => console.log(`telegram: listening on 127.0.0.1:${port}`));
