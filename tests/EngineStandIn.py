#!/usr/bin/env python3
# Engine stand-in for the tests, copied beside the program as sing-box.exe: reads the
# configuration it is started with ("run -c <file>"), listens on the local inbound's port and
# prints log lines the way the engine does, until it is stopped.
import json, socket, sys

config = json.load(open(sys.argv[sys.argv.index("-c") + 1]))
port = config["inbounds"][0]["listen_port"]
proxy = config["outbounds"][0]
listener = socket.socket()
listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
listener.bind(("127.0.0.1", port))
listener.listen(8)
print("INFO inbound/mixed[mixed-in]: tcp server started at 127.0.0.1:%d" % port, flush=True)
print("INFO outbound/%s[proxy]: %s:%s" % (proxy["type"], proxy["server"], proxy.get("server_port")), flush=True)
while True:
    conn, _ = listener.accept()
    conn.close()
