// Stand-in for the browser engine's page side: each view's page lives in a jsdom window, and PDFs are
// written by pdfkit. The C# binding (stubs/MiniBlink.cs) sends one JSON request a line on stdin and
// reads one JSON line a reply, or an event ({event: ...}) raised by the page, on stdout.
const { JSDOM, VirtualConsole } = require('jsdom');
const { Worker } = require('worker_threads');
const readline = require('readline');

const send = (obj) => process.stdout.write(JSON.stringify(obj) + '\n');
console.log = console.error;
const pages = {};
const images = {};

// What the engine gives where jsdom has no layout or leaves a method unimplemented.
function prepare(window, view) {
  window.alert = (message) => send({ event: 'alert', view, message: String(message) });
  window.open = (url) => {
    send({ event: 'navigate', view, url: new window.URL(url, window.location.href).href, newWindow: true });
    return null;
  };
  window.addEventListener('click', (e) => {
    const a = e.target.closest && e.target.closest('a[href]');
    if (a && !e.defaultPrevented) {
      e.preventDefault();
      send({ event: 'navigate', view, url: a.href, newWindow: a.target === '_blank' });
    }
  });
  const scroll = (x, y) => {
    if (typeof x === 'object') { y = x.top; x = x.left; }
    window.scrollX = window.pageXOffset = Math.max(0, Number(x) || 0);
    window.scrollY = window.pageYOffset = Math.max(0, Number(y) || 0);
  };
  window.scrollTo = window.scroll = scroll;
  window.scrollBy = (x, y) => {
    if (typeof x === 'object') { y = x.top; x = x.left; }
    scroll(window.scrollX + (Number(x) || 0), window.scrollY + (Number(y) || 0));
  };
  Object.defineProperty(window.HTMLElement.prototype, 'innerText', {
    configurable: true,
    get() { return this.textContent; },
    set(v) { this.textContent = v; },
  });
  // A canvas that an IMG is drawn on gives that image's own bytes.
  window.HTMLCanvasElement.prototype.getContext = function () {
    const canvas = this;
    return { drawImage(img) { canvas.drawn = img.src; } };
  };
  window.HTMLCanvasElement.prototype.toDataURL = function () {
    const image = images[view] && images[view][this.drawn];
    return image ? 'data:' + image.mime + ';base64,' + image.data : 'data:,';
  };
}

function open(view, url, body, contentType) {
  if (pages[view]) pages[view].window.close();
  images[view] = {};
  pages[view] = new JSDOM(Buffer.from(body || '', 'base64'), {
    url, contentType: contentType || 'text/html', runScripts: 'dangerously', pretendToBeVisual: true,
    virtualConsole: new VirtualConsole(), beforeParse: (window) => prepare(window, view),
  });
  return pages[view];
}

function page(view) {
  return pages[view] || open(view, 'about:blank', '', 'text/html');
}

function run(view, script) {
  try {
    const value = page(view).window.eval('(function(){' + script + '\n})()');
    return String(value);
  } catch (e) {
    return 'undefined';
  }
}

// pdfkit runs in a worker of its own: loaded beside jsdom it stops the pages' timers.
const pdfWorker = `
const { parentPort, workerData: req } = require('worker_threads');
const doc = new (require(req.pdfkit))({ size: [req.width, req.height], margin: 20 });
const chunks = [];
doc.on('data', (c) => chunks.push(c));
doc.on('end', () => parentPort.postMessage(Buffer.concat(chunks).toString('base64')));
doc.fontSize(16).text(req.title || '').moveDown().fontSize(11).text(req.text || '');
doc.end();`;

function pdf(req, reply) {
  req.pdfkit = require.resolve('pdfkit');
  new Worker(pdfWorker, { eval: true, workerData: req }).once('message', reply);
}

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  const req = JSON.parse(line);
  const reply = (result) => send({ id: req.id, result });
  switch (req.cmd) {
    case 'load': {
      const doc = open(req.view, req.url, req.body, req.contentType).window.document;
      const srcs = Array.from(doc.images, (img) => img.src).filter((s) => /^(https?|file):/.test(s));
      return reply({ title: doc.title, images: Array.from(new Set(srcs)) });
    }
    case 'image':
      images[req.view][req.url] = { mime: req.mime, data: req.data };
      return reply(true);
    case 'run':
      return reply(run(req.view, req.script));
    case 'text': {
      const doc = page(req.view).window.document;
      const body = doc.body ? doc.body.cloneNode(true) : doc.createElement('body');
      body.querySelectorAll('script,style').forEach((e) => e.remove());
      return reply({ title: doc.title, text: body.textContent.replace(/\s+/g, ' ').trim() });
    }
    case 'pdf':
      return pdf(req, reply);
    case 'close':
      if (pages[req.view]) pages[req.view].window.close();
      delete pages[req.view];
      delete images[req.view];
      return reply(true);
  }
});
process.stdin.on('end', () => process.exit(0));
