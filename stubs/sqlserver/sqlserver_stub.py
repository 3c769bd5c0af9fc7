#!/usr/bin/env python3
# STAND-IN FOR MICROSOFT SQL SERVER. Not a database engine: a small TDS 7.4 listener, written from
# the MS-TDS specification, that keeps its data in one SQLite file and runs the T-SQL forms the
# print service uses after rewriting them for SQLite. For local runs and tests only.
#
#   python3 sqlserver_stub.py --db /tmp/print.db --schema 001_PrintService/sql/schema.sql [--port 1433]
import argparse
import datetime
import re
import socketserver
import sqlite3
import struct
import threading

# ---------------------------------------------------------------- T-SQL to SQLite

TOKEN = re.compile(r"""\s+|--[^\n]*|/\*.*?\*/|(N?'(?:[^']|'')*'|\[[^\]]*\]|"[^"]*"|@@?\w+|\d+(?:\.\d+)?
                   |[A-Za-z_#][\w$#]*|<=|>=|<>|!=|[(),;.*=<>+\-/%])""", re.S | re.X)
STATEMENT_START = {"BEGIN", "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "IF",
                   "SET", "PRINT", "EXEC", "EXECUTE", "WITH", "RETURN", "DECLARE", "TRUNCATE"}
TABLE_HINTS = {"NOLOCK", "UPDLOCK", "READPAST", "ROWLOCK", "HOLDLOCK", "TABLOCK", "TABLOCKX", "XLOCK",
               "PAGLOCK", "READCOMMITTED", "READUNCOMMITTED", "SERIALIZABLE", "NOWAIT"}
PAREN_DEPTH = {"(": 1, ")": -1}


def tokenize(sql):
    tokens, pos = [], 0
    while pos < len(sql):
        m = TOKEN.match(sql, pos)
        if not m:
            raise sqlite3.OperationalError("Incorrect syntax near '%s'." % sql[pos:pos + 20])
        if m.group(1):
            tokens.append(m.group(1))
        pos = m.end()
    return tokens


def kw(token, *words):
    return token is not None and token.upper() in words


def unquote(literal):
    text = literal[1:-1] if literal.startswith("'") else literal[2:-1]
    return text.replace("''", "'")


def quote(text):
    return "'" + text.replace("'", "''") + "'"


def bare_name(name):
    """'dbo.Printtask' or [dbo].[Printtask] gives Printtask."""
    return name.split(".")[-1].strip("[]\"")


def closing(tokens, i):
    """Index of the parenthesis that closes the one at i."""
    depth = 0
    for j in range(i, len(tokens)):
        depth += PAREN_DEPTH.get(tokens[j], 0)
        if depth == 0:
            return j
    raise sqlite3.OperationalError("Incorrect syntax: missing ')'.")


def split_args(tokens):
    args, depth, cur = [], 0, []
    for t in tokens:
        depth += PAREN_DEPTH.get(t, 0)
        if t == "," and depth == 0:
            args.append(cur)
            cur = []
        else:
            cur.append(t)
    return args + [cur]


def rewrite(tokens):
    """Rewrites one statement's (or condition's) T-SQL tokens into SQLite text."""
    out, limits, depth, i = [], [], 0, 0
    identity_depth = None
    while i < len(tokens):
        t, nxt = tokens[i], tokens[i + 1] if i + 1 < len(tokens) else None
        up = t.upper()
        if kw(t, "DBO", "[DBO]") and nxt == ".":
            i += 2
            continue
        if t[:2] in ("N'", "n'"):
            out.append(t[1:])
        elif up == "WITH" and nxt == "(" and out and all(
                kw(x, *TABLE_HINTS) or x == "," for x in tokens[i + 2:closing(tokens, i + 1)]):
            i = closing(tokens, i + 1)
        elif up == "TOP" and out and kw(out[-1], "SELECT", "DISTINCT"):
            if nxt == "(":
                end = closing(tokens, i + 1)
                limits.append((depth, " ".join(tokens[i + 2:end])))
                i = end
            else:
                limits.append((depth, nxt))
                i += 1
        elif up == "ISNULL":
            out.append("IFNULL")
        elif up == "GETDATE" and nxt == "(":
            out.append("datetime('now','localtime')")
            i = closing(tokens, i + 1)
        elif kw(t, "NVARCHAR", "VARCHAR", "VARBINARY") and nxt == "(" and kw(tokens[i + 2], "MAX"):
            out.append("BLOB" if up == "VARBINARY" else "TEXT")
            i += 3
        elif kw(t, "CLUSTERED", "NONCLUSTERED"):
            pass
        elif up == "IDENTITY" and nxt == "(":
            # The column becomes SQLite's rowid alias; a PRIMARY KEY later in its definition goes.
            out[-1] = "INTEGER"
            out.append("PRIMARY KEY AUTOINCREMENT")
            identity_depth = depth
            i = closing(tokens, i + 1)
        elif identity_depth is not None and (kw(t, "CONSTRAINT") and kw(tokens[i + 2], "PRIMARY") or kw(t, "PRIMARY")):
            i += 3 if up == "CONSTRAINT" else 1
        elif kw(t, "OBJECT_ID", "COL_LENGTH") and nxt == "(":
            end = closing(tokens, i + 1)
            args = [unquote(a[0]) for a in split_args(tokens[i + 2:end])]
            if up == "OBJECT_ID":
                out.append("(SELECT 1 FROM sqlite_master WHERE type IN ('table','view') AND name=%s COLLATE NOCASE)"
                           % quote(bare_name(args[0])))
            else:
                out.append("(SELECT 1 FROM pragma_table_info(%s) WHERE name=%s COLLATE NOCASE)"
                           % (quote(bare_name(args[0])), quote(args[1])))
            i = end
        else:
            if t == "(":
                depth += 1
            elif t == ")":
                while limits and limits[-1][0] == depth:
                    out.append("LIMIT " + limits.pop()[1])
                depth -= 1
            if identity_depth is not None and (t == "," and depth == identity_depth or depth < identity_depth):
                identity_depth = None
            out.append(t)
        i += 1
    for _, n in reversed(limits):
        out.append("LIMIT " + n)
    return cte_delete(out)


def cte_delete(out):
    """WITH c AS (SELECT ... FROM t ...) DELETE FROM c OUTPUT deleted.x becomes DELETE ... RETURNING x."""
    if not (len(out) > 4 and kw(out[0], "WITH") and kw(out[2], "AS") and out[3] == "("):
        return " ".join(out)
    end = closing(out, 3)
    inner, rest = out[4:end], out[end + 1:]
    if not (len(rest) > 2 and kw(rest[0], "DELETE") and kw(rest[1], "FROM") and rest[2] == out[1]):
        return " ".join(out)
    depth, frm = 0, None
    for j, t in enumerate(inner):
        depth += PAREN_DEPTH.get(t, 0)
        if depth == 0 and kw(t, "FROM"):
            frm = j
            break
    table = inner[frm + 1]
    sql = ["DELETE", "FROM", table, "WHERE", "rowid", "IN", "(", "SELECT", "rowid"] + inner[frm:] + [")"]
    tail = rest[3:]
    if tail and kw(tail[0], "OUTPUT"):
        cols = [t for k, t in enumerate(tail[1:]) if not (kw(t, "DELETED") and tail[k + 2] == ".") and t != "."]
        sql += ["RETURNING"] + cols
    return " ".join(sql)


def parse_block(tokens, i, in_block):
    """Parses statements into ('sql', tokens), ('if', cond, then, else) and ('block', nodes)."""
    nodes = []
    while i < len(tokens):
        if tokens[i] == ";":
            i += 1
        elif in_block and kw(tokens[i], "END"):
            return nodes, i + 1
        else:
            node, i = parse_one(tokens, i)
            nodes.append(node)
    if in_block:
        raise sqlite3.OperationalError("Incorrect syntax: BEGIN without END.")
    return nodes, i


def parse_one(tokens, i):
    while i < len(tokens) and tokens[i] == ";":
        i += 1
    t = tokens[i]
    if kw(t, "BEGIN") and not kw(tokens[i + 1] if i + 1 < len(tokens) else None, "TRAN", "TRANSACTION"):
        body, i = parse_block(tokens, i + 1, True)
        return ("block", body), i
    if kw(t, "IF"):
        j, depth = i + 1, 0
        while j < len(tokens) and not (depth == 0 and j > i + 1 and kw(tokens[j], *STATEMENT_START)):
            depth += PAREN_DEPTH.get(tokens[j], 0)
            j += 1
        then, k = parse_one(tokens, j)
        other = None
        m = k + 1 if k < len(tokens) and tokens[k] == ";" else k
        if m < len(tokens) and kw(tokens[m], "ELSE"):
            other, k = parse_one(tokens, m + 1)
        return ("if", tokens[i + 1:j], then, other), k
    j, depth, case = i, 0, 0
    while j < len(tokens):
        t = tokens[j]
        depth += PAREN_DEPTH.get(t, 0)
        if kw(t, "CASE"):
            case += 1
        elif kw(t, "END") and case:
            case -= 1
        elif depth == 0 and case == 0 and (t == ";" or kw(t, "END", "ELSE")):
            break
        j += 1
    return ("sql", tokens[i:j]), (j + 1 if j < len(tokens) and tokens[j] == ";" else j)


# ---------------------------------------------------------------- TDS encoding

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20


class BigInt(int):
    pass


sqlite3.register_converter("BIT", lambda b: bool(int(b)))
sqlite3.register_converter("BIGINT", lambda b: BigInt(int(b)))
sqlite3.register_converter("DATETIME", lambda b: datetime.datetime.fromisoformat(b.decode()))


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return b"\xE3" + struct.pack("<H", len(body)) + body


def done(status, count=0, token=0xFD):
    return struct.pack("<BHHQ", token, status, 0xC1, count)


def error(message, number=50000):
    body = (struct.pack("<iBB", number, 1, 16) + us_varchar(message) + b_varchar("sqlserver-stub")
            + b_varchar("") + struct.pack("<i", 1))
    return b"\xAA" + struct.pack("<H", len(body)) + body


def column_kind(values):
    seen = [v for v in values if v is not None]
    if seen and all(isinstance(v, bool) for v in seen):
        return "bit"
    if seen and all(isinstance(v, int) and not isinstance(v, bool) for v in seen):
        big = any(isinstance(v, BigInt) or not -2 ** 31 <= v < 2 ** 31 for v in seen)
        return "bigint" if big else "int"
    if seen and all(isinstance(v, float) for v in seen):
        return "float"
    if seen and all(isinstance(v, datetime.datetime) for v in seen):
        return "datetime"
    return "nvarchar"


TYPE_INFO = {"bit": b"\x68\x01", "int": b"\x26\x04", "bigint": b"\x26\x08", "float": b"\x6D\x08",
             "datetime": b"\x6F\x08", "nvarchar": b"\xE7\xFF\xFF" + COLLATION}


def encode_value(kind, v):
    if kind == "nvarchar":
        if v is None:
            return b"\xFF" * 8
        data = str(v).encode("utf-16-le")
        return struct.pack("<QI", len(data), len(data)) + data + b"\0\0\0\0" if data else b"\0" * 12
    if v is None:
        return b"\0"
    if kind == "bit":
        return b"\x01" + bytes([1 if v else 0])
    if kind in ("int", "bigint"):
        return (b"\x04" + struct.pack("<i", v)) if kind == "int" else (b"\x08" + struct.pack("<q", v))
    if kind == "float":
        return b"\x08" + struct.pack("<d", v)
    delta = v - datetime.datetime(1900, 1, 1)
    ticks = round((delta.seconds + delta.microseconds / 1e6) * 300)
    return b"\x08" + struct.pack("<iI", delta.days, ticks)


def result_set(names, rows):
    kinds = [column_kind([r[c] for r in rows]) for c in range(len(names))]
    out = bytearray(b"\x81" + struct.pack("<H", len(names)))
    for name, kind in zip(names, kinds):
        out += struct.pack("<IH", 0, 0x0001) + TYPE_INFO[kind] + b_varchar(name or "")
    for r in rows:
        out += b"\xD1" + b"".join(encode_value(k, v) for k, v in zip(kinds, r))
    return bytes(out)


# ---------------------------------------------------------------- TDS decoding

class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def text(self, chars):
        return self.take(chars * 2).decode("utf-16-le")

    def skip_all_headers(self):
        self.pos += self.unpack("<I")

    def value(self):
        """One TYPE_INFO and its value, as an RPC parameter carries it."""
        kind = self.unpack("B")
        if kind in (0x26, 0x68, 0x6D):  # INTN, BITN, FLTN
            self.take(1)
            size = self.unpack("B")
            raw = self.take(size)
            if not size:
                return None
            if kind == 0x6D:
                return struct.unpack("<d" if size == 8 else "<f", raw)[0]
            return int.from_bytes(raw, "little", signed=kind == 0x26)
        if kind in (0xE7, 0xEF, 0xA7, 0xAF):  # NVARCHAR, NCHAR, VARCHAR, CHAR
            maxlen = self.unpack("<H")
            self.take(5)
            wide = kind in (0xE7, 0xEF)
            if maxlen == 0xFFFF:  # PLP: total length, then chunks ending with a zero-length one
                if self.unpack("<Q") == 0xFFFFFFFFFFFFFFFF:
                    return None
                data = bytearray()
                while True:
                    size = self.unpack("<I")
                    if not size:
                        break
                    data += self.take(size)
            else:
                size = self.unpack("<H")
                if size == 0xFFFF:
                    return None
                data = self.take(size)
            return bytes(data).decode("utf-16-le" if wide else "latin-1")
        raise sqlite3.OperationalError("The stand-in does not take parameters of TDS type 0x%02X." % kind)


def run_batch(conn, sql, params, done_token):
    """Runs a batch; gives its tokens and the status of the DONE that ends it."""
    out = bytearray()
    try:
        compile_and_run(conn, sql, params, out, done_token)
    except sqlite3.Error as e:
        return bytes(out) + error(str(e)), DONE_ERROR
    return bytes(out), 0


def compile_and_run(conn, sql, params, out, done_token):
    nodes = parse_block(tokenize(sql), 0, False)[0]
    bind_columns(conn, nodes, params)
    run_nodes(conn, nodes, params, out, done_token)


def bind_columns(conn, nodes, params):
    """As SQL Server compiles a whole batch before it runs it, a column that an existing table lacks
    fails the batch; a table that does not exist yet is looked up when its statement runs."""
    for node in nodes:
        if node[0] == "block":
            bind_columns(conn, node[1], params)
        elif node[0] == "if":
            bind_columns(conn, [n for n in node[2:] if n], params)
        elif node[1] and not kw(node[1][0], "SET", "EXEC", "EXECUTE"):
            try:
                conn.execute("EXPLAIN " + rewrite(node[1]), params)
            except sqlite3.OperationalError as e:
                missing = re.match(r"no such column: (\S+)|table \S+ has no column named (\S+)", str(e))
                if missing:
                    raise sqlite3.OperationalError("Invalid column name '%s'." % (missing[1] or missing[2]))


def run_nodes(conn, nodes, params, out, done_token):
    for node in nodes:
        if node[0] == "block":
            run_nodes(conn, node[1], params, out, done_token)
        elif node[0] == "sql" and node[1][1:2] == ["("] and kw(node[1][0], "EXEC", "EXECUTE"):
            # EXEC('...') runs its text as a batch of its own, compiled when it starts.
            compile_and_run(conn, unquote(node[1][2]), {}, out, done_token)
        elif node[0] == "if":
            test = conn.execute("SELECT CASE WHEN %s THEN 1 ELSE 0 END" % rewrite(node[1]), params)
            branch = node[2] if test.fetchone()[0] else node[3]
            if branch:
                run_nodes(conn, [branch], params, out, done_token)
        elif node[1] and not kw(node[1][0], "SET"):
            cur = conn.execute(rewrite(node[1]), params)
            if cur.description:
                rows = cur.fetchall()
                out += result_set([d[0] for d in cur.description], rows)
                out += done(DONE_MORE | DONE_COUNT, len(rows), done_token)
            else:
                out += done(DONE_MORE | DONE_COUNT, max(cur.rowcount, 0), done_token)


# ---------------------------------------------------------------- sessions

class Session(socketserver.BaseRequestHandler):
    db_path = None
    next_tx = 0
    lock = threading.Lock()

    def handle(self):
        self.conn = sqlite3.connect(self.db_path, timeout=10, isolation_level=None,
                                    detect_types=sqlite3.PARSE_DECLTYPES)
        self.packet_size, self.tx = 4096, None
        try:
            while True:
                kind, status, data = self.read_message()
                if kind is None:
                    return
                reply = self.dispatch(kind, data)
                if status & 0x18:  # RESETCONNECTION
                    reply = envchange(18, b"\0", b"\0") + reply
                self.send(reply)
        except (ConnectionError, OSError):
            pass
        finally:
            self.conn.close()

    def read_message(self):
        data, kind = bytearray(), None
        while True:
            header = self.recv_exact(8)
            if header is None:
                return None, 0, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            data += self.recv_exact(length - 8) or b""
            if status & 0x01:
                return kind, status, bytes(data)

    def recv_exact(self, n):
        buf = bytearray()
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                return None
            buf += chunk
        return bytes(buf)

    def send(self, payload, kind=4):
        size = self.packet_size - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b""]
        for n, chunk in enumerate(chunks):
            last = n == len(chunks) - 1
            self.request.sendall(struct.pack(">BBHHBB", kind, 1 if last else 0, len(chunk) + 8, 0, (n + 1) % 256, 0) + chunk)

    def dispatch(self, kind, data):
        if kind == 18:
            return self.prelogin()
        if kind == 16:
            return self.login(data)
        if kind == 6:
            return done(DONE_ATTN)
        if kind == 14:
            return self.transaction(data)
        try:
            if kind == 1:
                r = Reader(data)
                r.skip_all_headers()
                out, status = run_batch(self.conn, r.take(len(data)).decode("utf-16-le"), {}, 0xFD)
                return out + done(status)
            if kind == 3:
                return self.rpc(data)
            raise sqlite3.OperationalError("The stand-in does not take TDS packets of type %d." % kind)
        except (sqlite3.Error, ValueError, KeyError, IndexError, struct.error) as e:
            return error(str(e)) + done(DONE_ERROR)

    def prelogin(self):
        options = [(0, bytes([14, 0, 0, 0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]
        offset, head, body = 5 * len(options) + 1, b"", b""
        for token, value in options:
            head += struct.pack(">BHH", token, offset + len(body), len(value))
            body += value
        return head + b"\xFF" + body

    def login(self, data):
        self.packet_size = struct.unpack_from("<I", data, 8)[0] or 4096
        ib, cch = struct.unpack_from("<HH", data, 68)
        database = data[ib:ib + cch * 2].decode("utf-16-le") or "master"
        name = "SQL Server stand-in"
        ack = b"\x01" + bytes([0x74, 0, 0, 0x04]) + b_varchar(name) + bytes([14, 0, 0, 0])
        size = str(self.packet_size)
        return (envchange(1, b_varchar(database), b_varchar("master"))
                + envchange(7, bytes([5]) + COLLATION, b"\0")
                + envchange(4, b_varchar(size), b_varchar(size))
                + b"\xAD" + struct.pack("<H", len(ack)) + ack + done(0))

    def transaction(self, data):
        r = Reader(data)
        r.skip_all_headers()
        request = r.unpack("<H")
        try:
            if request == 5:  # TM_BEGIN_XACT
                self.conn.execute("BEGIN IMMEDIATE")
                with Session.lock:
                    Session.next_tx += 1
                    self.tx = struct.pack("<Q", Session.next_tx)
                return envchange(8, b"\x08" + self.tx, b"\0") + done(0)
            if request in (7, 8):  # TM_COMMIT_XACT, TM_ROLLBACK_XACT
                old, self.tx = self.tx or bytes(8), None
                if self.conn.in_transaction:
                    self.conn.execute("COMMIT" if request == 7 else "ROLLBACK")
                return envchange(9 if request == 7 else 10, b"\0", b"\x08" + old) + done(0)
            raise sqlite3.OperationalError("The stand-in does not take transaction requests of type %d." % request)
        except sqlite3.Error as e:
            return error(str(e)) + done(DONE_ERROR)

    def rpc(self, data):
        r = Reader(data)
        r.skip_all_headers()
        length = r.unpack("<H")
        proc = r.unpack("<H") if length == 0xFFFF else r.text(length)
        if proc not in (10, "sp_executesql"):
            raise sqlite3.OperationalError("Could not find stored procedure '%s'." % proc)
        r.take(2)  # option flags
        values = []
        while r.pos < len(data):
            name = r.text(r.unpack("B"))
            r.take(1)  # status flags
            values.append((name.lstrip("@"), r.value()))
        params = {name: (int(v) if isinstance(v, bool) else v) for name, v in values[2:]}
        out, status = run_batch(self.conn, values[0][1], params, 0xFF)
        return out + struct.pack("<Bi", 0x79, 0) + done(status, 0, 0xFE)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    parser = argparse.ArgumentParser(description="SQL Server stand-in over SQLite")
    parser.add_argument("--port", type=int, default=1433)
    parser.add_argument("--db", required=True, help="SQLite file that holds the data")
    parser.add_argument("--schema", help="T-SQL file run once at start")
    args = parser.parse_args()
    Session.db_path = args.db
    if args.schema:
        conn = sqlite3.connect(args.db, isolation_level=None)
        with open(args.schema, encoding="utf-8-sig") as f:
            run_nodes(conn, parse_block(tokenize(f.read()), 0, False)[0], {}, bytearray(), 0xFD)
        conn.close()
    with Server(("127.0.0.1", args.port), Session) as server:
        print("SQL Server stand-in listening on 127.0.0.1:%d, data in %s" % (args.port, args.db), flush=True)
        server.serve_forever()


if __name__ == "__main__":
    main()
