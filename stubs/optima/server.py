#!/usr/bin/env python3
"""Stand-in for Optima's SQL Server: a small TDS 7.4 server that runs the Optima connector's T-SQL
on SQLite. The company database is an SQLite file made from schema.sql and seed.sql beside this
file, attached to every connection under the schema name cdn, so "cdn.Towary" names its table.

    python3 stubs/optima/server.py [--port 14330] [--db PATH] [--fresh]

The connector reaches it through its DataSource parameter, 127.0.0.1,PORT, with a SQL login
(IntegratedSecurity No); any login is accepted. Every value goes back as NVARCHAR text.
"""
import argparse
import os
import re
import socket
import socketserver
import sqlite3
import struct
import threading

HERE = os.path.dirname(os.path.abspath(__file__))
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
DB_PATH = None


def make_database(path, fresh):
    if fresh and os.path.exists(path):
        os.remove(path)
    if not os.path.exists(path):
        db = sqlite3.connect(path)
        for name in ("schema.sql", "seed.sql"):
            with open(os.path.join(HERE, name), encoding="utf-8") as f:
                db.executescript(f.read())
        db.commit()
        db.close()


# --- T-SQL into SQLite ------------------------------------------------------------------------

STRING = re.compile(r"'(?:[^']|'')*'")


def numer_string(kind, a, b, warehouse, date, seria, symbol, *rest):
    """Numbering pattern of a document: SYMBOL[/SERIA]/@numerS/YEAR."""
    return (symbol or "") + ("/" + seria if seria else "") + "/@numerS/" + str(date or "")[:4]


def numer_pelny(number, pattern):
    return (pattern or "").replace("@numerS", str(number))


def rewrite_code(code):
    code = re.sub(r"\[[^\]]*\]\s*\.\s*(cdn\s*\.)", r"\1", code, flags=re.I)
    code = re.sub(r"\bcdn\s*\.\s*(NumerString|fn_NumerPelny)\s*\(", r"\1(", code, flags=re.I)
    code = re.sub(r"\bdefault\b", "NULL", code, flags=re.I)
    code = re.sub(r"\bSCOPE_IDENTITY\s*\(\s*\)", "scope_identity()", code, flags=re.I)
    code = re.sub(r"\bIsNull\s*\(", "ifnull(", code, flags=re.I)
    code = re.sub(r"\bwith\s*\(\s*updlock\s*\)", "", code, flags=re.I)
    code = re.sub(r"\binformation_schema\s*\.\s*tables\b",
                  "(SELECT name AS table_name FROM cdn.sqlite_master WHERE type = 'table')", code, flags=re.I)
    code = re.sub(r"(?<!\w)N$", "", code)
    return code


def rewrite(sql):
    """Rewrites the code outside string literals; the literals stay as they are."""
    out, pos = [], 0
    for m in STRING.finditer(sql):
        out.append(rewrite_code(sql[pos:m.start()]))
        out.append(m.group(0))
        pos = m.end()
    out.append(rewrite_code(sql[pos:]))
    return "".join(out)


def split_statements(sql):
    parts, pos, start = [], 0, 0
    for m in STRING.finditer(sql + " "):
        for i in range(pos, m.start()):
            if sql[i] == ";":
                parts.append(sql[start:i])
                start = i + 1
        pos = m.end()
    for i in range(pos, len(sql)):
        if sql[i] == ";":
            parts.append(sql[start:i])
            start = i + 1
    parts.append(sql[start:])
    return [p.strip() for p in parts if p.strip()]


def text(value):
    if value is None:
        return None
    if isinstance(value, float) and value.is_integer():
        return str(int(value))
    if isinstance(value, bytes):
        return value.hex()
    return str(value)


# --- TDS --------------------------------------------------------------------------------------

def b_varchar(s):
    data = s.encode("utf-16-le")
    return bytes([len(s)]) + data


def us_varchar(s):
    data = s.encode("utf-16-le")
    return struct.pack("<H", len(s)) + data


def done(status=0, count=0, cmd=0xC1):
    return b"\xFD" + struct.pack("<HHQ", status, cmd, count)


def error(message, number=50000):
    body = struct.pack("<iBB", number, 1, 16) + us_varchar(message) + b_varchar("optima-stub") + b_varchar("") + struct.pack("<i", 1)
    return b"\xAA" + struct.pack("<H", len(body)) + body


def env_change(kind, new, old):
    body = bytes([kind]) + bytes([len(new)]) + new + bytes([len(old)]) + old
    return b"\xE3" + struct.pack("<H", len(body)) + body


def result_set(names, rows):
    out = [b"\x81", struct.pack("<H", len(names))]
    for name in names:
        out.append(struct.pack("<IH", 0, 0x0001) + b"\xE7" + struct.pack("<H", 8000) + COLLATION + b_varchar(name))
    for row in rows:
        out.append(b"\xD1")
        for value in row:
            value = text(value)
            if value is None:
                out.append(b"\xFF\xFF")
            else:
                data = value.encode("utf-16-le")[:8000]
                out.append(struct.pack("<H", len(data)) + data)
    return b"".join(out)


class Session(socketserver.BaseRequestHandler):
    def setup(self):
        self.db = sqlite3.connect(":memory:", isolation_level=None, timeout=10, check_same_thread=False)
        self.db.execute("ATTACH DATABASE ? AS cdn", (DB_PATH,))
        self.db.create_function("NumerString", -1, numer_string)
        self.db.create_function("fn_NumerPelny", 2, numer_pelny)
        # SCOPE_IDENTITY(): the id of the last INSERT earlier in the same batch, else NULL.
        self.scope = None
        self.db.create_function("scope_identity", 0, lambda: self.scope)
        self.transaction = 0

    def finish(self):
        if self.db.in_transaction:
            self.db.execute("ROLLBACK")
        self.db.close()

    def read_message(self):
        payload, kind, status0 = b"", None, None
        while True:
            header = self.recv_exact(8)
            if header is None:
                return None, None, None
            kind, status, length = header[0], header[1], struct.unpack(">H", header[2:4])[0]
            if status0 is None:
                status0 = status
            payload += self.recv_exact(length - 8) or b""
            if status & 0x01:
                return kind, status0, payload

    def recv_exact(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, payload, kind=0x04):
        size = 4096 - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b""]
        for i, chunk in enumerate(chunks):
            last = i == len(chunks) - 1
            self.request.sendall(struct.pack(">BBHHBB", kind, 1 if last else 0, len(chunk) + 8, 0, i + 1, 0) + chunk)

    def handle(self):
        while True:
            kind, status, payload = self.read_message()
            if kind is None:
                return
            if status & 0x08 and self.db.in_transaction:
                self.db.execute("ROLLBACK")
            if kind == 0x12:
                self.send(self.prelogin())
            elif kind == 0x10:
                self.send(self.loginack())
            elif kind == 0x01:
                self.send(self.batch(payload[struct.unpack("<I", payload[:4])[0]:].decode("utf-16-le")))
            elif kind == 0x0E:
                self.send(self.transaction_request(payload[struct.unpack("<I", payload[:4])[0]:]))
            elif kind == 0x06:
                self.send(done(0x20))
            else:
                self.send(error("Nieobsługiwany pakiet %d" % kind) + done(0x02))

    def prelogin(self):
        version = bytes([16, 0, 0, 0, 0, 0])
        options = [(0x00, version), (0x01, b"\x02")]
        offset = len(options) * 5 + 1
        head, body = b"", b""
        for token, data in options:
            head += struct.pack(">BHH", token, offset + len(body), len(data))
            body += data
        return head + b"\xFF" + body

    def loginack(self):
        body = b"\x01" + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar("Microsoft SQL Server") + bytes([16, 0, 0, 0])
        return b"\xAD" + struct.pack("<H", len(body)) + body + done()

    def transaction_request(self, payload):
        request = struct.unpack("<H", payload[:2])[0]
        descriptor = struct.pack("<Q", self.transaction)
        if request == 5:
            if not self.db.in_transaction:
                self.db.execute("BEGIN")
            self.transaction += 1
            return env_change(8, struct.pack("<Q", self.transaction), b"") + done()
        if request in (7, 8):
            if self.db.in_transaction:
                self.db.execute("COMMIT" if request == 7 else "ROLLBACK")
            return env_change(9 if request == 7 else 10, b"", descriptor) + done()
        return done()

    def batch(self, sql):
        out = []
        self.scope = None
        for statement in split_statements(sql):
            if re.match(r"^SET\s", statement, re.I):
                out.append(done(0x01, 0, 0))
                continue
            try:
                cursor = self.db.execute(rewrite(statement))
                if re.match(r"^INSERT\s", statement, re.I):
                    self.scope = cursor.lastrowid
                if cursor.description is not None:
                    rows = cursor.fetchall()
                    out.append(result_set([d[0] for d in cursor.description], rows))
                    out.append(done(0x11, len(rows)))
                else:
                    out.append(done(0x11, max(cursor.rowcount, 0), 0xC3))
            except sqlite3.Error as e:
                out.append(error(str(e)))
                out.append(done(0x03))
        if not out:
            out.append(done(0x01))
        last = out[-1]
        out[-1] = last[:1] + struct.pack("<H", struct.unpack("<H", last[1:3])[0] & ~0x01) + last[3:]
        return b"".join(out)


class Server(socketserver.ThreadingMixIn, socketserver.TCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    global DB_PATH
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=14330)
    parser.add_argument("--db", default=os.path.join(HERE, "optima.db"))
    parser.add_argument("--fresh", action="store_true", help="make the database anew from the scripts")
    args = parser.parse_args()
    DB_PATH = args.db
    make_database(DB_PATH, args.fresh)
    with Server(("127.0.0.1", args.port), Session) as server:
        print("Optima stand-in on 127.0.0.1,%d, database %s" % (args.port, DB_PATH), flush=True)
        server.serve_forever()


if __name__ == "__main__":
    main()
