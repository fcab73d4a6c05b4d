#!/usr/bin/env python3
# Stand-in for the remote-access server, which is not to be had here. It gives each agent a 9-digit
# ID derived from its machine name, names no licensee (it grants no licence), and relays technicians.
#   python3 stubs/server.py [PORT]                      serves on localhost, port 5950 by default
#   python3 stubs/server.py --view ID PASSWORD [PORT]   connects as a technician until stopped or kicked
import hashlib, json, socket, socketserver, sys, threading

lock = threading.RLock()
agents = {}  # ID -> the agent's connection
views = {}   # viewer -> (the technician's connection, the agent's connection)
count = [0]


def send(conn, msg):
    with lock:
        try:
            conn.wfile.write((json.dumps(msg) + "\n").encode())
        except OSError:
            pass


def drop(conn):
    try:
        conn.request.shutdown(socket.SHUT_RDWR)
    except OSError:
        pass


class Conn(socketserver.StreamRequestHandler):
    def handle(self):
        first = json.loads(self.rfile.readline() or b"{}")
        if first.get("op") == "hello":
            self.agent(first.get("machine", ""))
        elif first.get("op") == "connect":
            self.technician(first["id"].replace(" ", ""), first["pw"])

    def agent(self, machine):
        id = str(100000000 + int(hashlib.sha256(machine.encode()).hexdigest(), 16) % 900000000)
        with lock:
            agents[id] = self
        send(self, {"op": "id", "id": id, "company": None})
        for line in self.rfile:
            m = json.loads(line)
            with lock:
                t = views.get(m.get("viewer"))
                if t and m["op"] != "accept":
                    del views[m["viewer"]]
            if t:
                send(t[0], m)
                if m["op"] != "accept":
                    drop(t[0])
        with lock:
            if agents.get(id) is self:
                del agents[id]
            gone = [v for v in views.items() if v[1][1] is self]
            for v, t in gone:
                del views[v]
        for v, t in gone:
            drop(t[0])

    def technician(self, id, pw):
        with lock:
            a = agents.get(id)
            count[0] += 1
            v = "t%d" % count[0]
            if a:
                views[v] = (self, a)
        if not a:
            return send(self, {"op": "error", "error": "ID desconhecido ou desconectado"})
        send(a, {"op": "view", "viewer": v, "pw": pw})
        for line in self.rfile:
            pass
        with lock:
            left = views.pop(v, None)
        if left:
            send(a, {"op": "bye", "viewer": v})


def view(id, pw, port):
    s = socket.create_connection(("localhost", port))
    s.sendall((json.dumps({"op": "connect", "id": id, "pw": pw}) + "\n").encode())
    for line in s.makefile():
        print(line.strip(), flush=True)
        if json.loads(line)["op"] == "kick":
            print("acesso encerrado pelo computador remoto", flush=True)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    try:
        if sys.argv[1:2] == ["--view"]:
            view(sys.argv[2], sys.argv[3], int(sys.argv[4]) if len(sys.argv) > 4 else 5950)
        else:
            Server(("localhost", int(sys.argv[1]) if len(sys.argv) > 1 else 5950), Conn).serve_forever()
    except KeyboardInterrupt:
        pass
