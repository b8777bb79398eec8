#!/usr/bin/env python3
"""Stand-in for the vendor's download server (downloads.vendor.example).

Serves the files of the folder it is given at their relative paths over HTTPS
on 127.0.0.1:443, with the certificate that setup.sh makes: a GET answers 200
with the whole file, 'Range: bytes=N-' answers 206 with the rest, a missing
file 404.  Usage: server.py FOLDER"""
import http.server, os, re, ssl, sys

HERE = os.path.dirname(os.path.abspath(__file__))


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        path = os.path.normpath(os.path.join(self.server.folder, self.path.split("?")[0].lstrip("/")))
        if not path.startswith(self.server.folder + os.sep) or not os.path.isfile(path):
            self.send_response(404)
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        size = os.path.getsize(path)
        start = 0
        match = re.fullmatch(r"bytes=(\d+)-", self.headers.get("Range", ""))
        if match and int(match.group(1)) < size:
            start = int(match.group(1))
            self.send_response(206)
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, size - 1, size))
        else:
            self.send_response(200)
        self.send_header("Content-Length", str(size - start))
        self.end_headers()
        with open(path, "rb") as source:
            source.seek(start)
            while True:
                chunk = source.read(1 << 20)
                if not chunk:
                    break
                self.wfile.write(chunk)


def main():
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    server.folder = os.path.abspath(sys.argv[1])
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(HERE, "certs", "server.crt"), os.path.join(HERE, "certs", "server.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("serving %s on https://downloads.vendor.example" % server.folder, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
