#!/usr/bin/env python3
"""Stand-in for the news provider: a small NNTP server over TLS on 127.0.0.1:563.

The certificate provider.crt (self-signed, CN=localhost) goes into Mono's trust store with
`cert-sync --user stubs/provider.crt`. Group local.test holds a few articles made at start, one of
them near 64 KB. After XFEATURE COMPRESS GZIP, XOVER replies carry their lines as one zlib block
followed by a plain ".\\r\\n". Stops on SIGTERM.
"""
import os
import socketserver
import ssl
import zlib

HERE = os.path.dirname(os.path.abspath(__file__))
GROUP = "local.test"
DATE = "Sun, 13 Dec 2026 12:00:00 +0000"


articles = {}


def add_article(headers, body):
    number = max(articles, default=0) + 1
    if not any(h.lower().startswith("message-id:") for h in headers):
        headers = headers + ["Message-ID: <%d@local.test>" % number]
    articles[number] = {"headers": headers, "body": body}


def made(subject):
    return ["From: tester@local.test", "Newsgroups: " + GROUP, "Subject: " + subject, "Date: " + DATE]


add_article(made("First"), ["Hello from the stand-in provider.", ".A line that starts with a dot."])
add_article(made("Second"), ["Another short article."])
add_article(made("Large"), ["%05d %s" % (n, "x" * 58) for n in range(1000)])


def header(article, name):
    for line in article["headers"]:
        if line.lower().startswith(name.lower() + ":"):
            return line.split(":", 1)[1].strip()
    return ""


def overview(number):
    article = articles[number]
    size = sum(len(l) + 2 for l in article["headers"] + [""] + article["body"])
    return "\t".join([str(number), header(article, "Subject"), header(article, "From"),
                      header(article, "Date"), header(article, "Message-ID"), "", str(size),
                      str(len(article["body"]))])


def stuffed(lines):
    return "".join(("." + l if l.startswith(".") else l) + "\r\n" for l in lines)


class Session(socketserver.StreamRequestHandler):
    def setup(self):
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(os.path.join(HERE, "provider.crt"), os.path.join(HERE, "provider.key"))
        self.request = context.wrap_socket(self.request, server_side=True)
        super().setup()

    def send(self, text):
        self.wfile.write(text.encode("latin-1") if isinstance(text, str) else text)
        self.wfile.flush()

    def reply(self, status, lines=None):
        self.send(status + "\r\n" + ("" if lines is None else stuffed(lines) + ".\r\n"))

    def numbers(self, arg):
        if not arg:
            return [self.current] if self.current in articles else []
        low, dash, high = arg.partition("-")
        low = int(low)
        high = int(high) if high else (max(articles) if dash else low)
        return [n for n in sorted(articles) if low <= n <= high]

    def handle(self):
        self.group = None
        self.current = None
        self.compress = False
        self.reply("200 stand-in news provider ready, posting allowed")
        while True:
            line = self.rfile.readline()
            if not line:
                return
            words = line.decode("latin-1").strip().split()
            if not words:
                continue
            command, args = words[0].upper(), words[1:]
            arg = args[0] if args else None
            if command == "QUIT":
                self.reply("205 closing connection")
                return
            elif command == "MODE" and arg and arg.upper() == "READER":
                self.reply("200 reader mode, posting allowed")
            elif command == "XFEATURE" and [a.upper() for a in args] == ["COMPRESS", "GZIP"]:
                self.compress = True
                self.reply("290 feature enabled")
            elif command == "LIST" and not args:
                self.reply("215 list of newsgroups follows",
                           ["%s %d %d y" % (GROUP, max(articles), min(articles))])
            elif command in ("GROUP", "LISTGROUP"):
                name = arg or self.group
                if name != GROUP:
                    self.reply("411 no such newsgroup" if arg else "412 no newsgroup selected")
                    continue
                self.group, self.current = GROUP, min(articles)
                status = "211 %d %d %d %s" % (len(articles), min(articles), max(articles), GROUP)
                self.reply(status, [str(n) for n in sorted(articles)] if command == "LISTGROUP" else None)
            elif command == "XOVER":
                if self.group is None:
                    self.reply("412 no newsgroup selected")
                    continue
                try:
                    found = self.numbers(arg)
                except ValueError:
                    self.reply("501 bad range")
                    continue
                if not found:
                    self.reply("420 no article in that range")
                elif self.compress:
                    block = zlib.compress("".join(overview(n) + "\r\n" for n in found).encode("latin-1"))
                    self.send(b"224 overview follows [COMPRESS=GZIP]\r\n" + block + b".\r\n")
                else:
                    self.reply("224 overview follows", [overview(n) for n in found])
            elif command in ("ARTICLE", "HEAD", "BODY"):
                self.article(command, arg)
            elif command == "POST":
                self.post()
            else:
                self.reply("500 command not recognized")

    def article(self, command, arg):
        if arg and arg.startswith("<"):
            number = next((n for n, a in articles.items() if header(a, "Message-ID") == arg), None)
            if number is None:
                self.reply("430 no article with that message-id")
                return
        else:
            if self.group is None:
                self.reply("412 no newsgroup selected")
                return
            try:
                number = int(arg) if arg else self.current
            except ValueError:
                self.reply("501 bad article number")
                return
            if number not in articles:
                self.reply("423 no article with that number")
                return
            self.current = number
        article = articles[number]
        code, lines = {"ARTICLE": (220, article["headers"] + [""] + article["body"]),
                       "HEAD": (221, article["headers"]),
                       "BODY": (222, article["body"])}[command]
        self.reply("%d %d %s" % (code, number, header(article, "Message-ID")), lines)

    def post(self):
        self.reply("340 send article to be posted, end with .")
        lines = []
        while True:
            line = self.rfile.readline()
            if not line:
                return
            line = line.decode("latin-1").rstrip("\r\n")
            if line == ".":
                break
            lines.append(line[1:] if line.startswith("..") else line)
        if "" not in lines:
            self.reply("441 posting failed: no body")
            return
        split = lines.index("")
        add_article(lines[:split], lines[split + 1:])
        self.reply("240 article received")


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    with Server(("127.0.0.1", 563), Session) as server:
        server.serve_forever()
