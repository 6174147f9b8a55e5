#!/usr/bin/env python3
"""Stand-in for the update server updates.example, which can't be had here.

publish GAME SERVED [BUNDLE]: makes GAME one release under SERVED/updates/ (the manifest, the files and
stable.json, whose compatible lists the versions published before it); with BUNDLE, also lays out a
bundle there (payload/, manifest.json, distribution.json).
serve SERVED: serves SERVED over HTTPS on 127.0.0.1:443 as updates.example, with a certificate made
for that name and trusted system-wide, and a hosts line pointing the name at 127.0.0.1."""
import hashlib, http.server, json, os, shutil, ssl, subprocess, sys

HOST = "updates.example"
BASE = "https://%s/updates/" % HOST


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def publish(game, served, bundle=None):
    rows = []
    for folder, _, names in os.walk(game):
        for name in names:
            full = os.path.join(folder, name)
            data = open(full, "rb").read()
            rows.append({"path": os.path.relpath(full, game).replace(os.sep, "/"), "sha256": sha256(data), "bytes": len(data)})
    manifest = json.dumps({"schema": 1, "entry": "InfinityRO.exe", "files": sorted(rows, key=lambda r: r["path"])}).encode()
    version = sha256(manifest)[:32]
    updates = os.path.join(served, "updates")
    release = os.path.join(updates, version)
    shutil.rmtree(release, ignore_errors=True)
    shutil.copytree(game, os.path.join(release, "files"))
    open(os.path.join(release, "manifest.json"), "wb").write(manifest)
    stable = os.path.join(updates, "stable.json")
    compatible = []
    if os.path.exists(stable):
        old = json.load(open(stable))
        compatible = [v for v in old["compatible"] + [old["version"]] if v != version]
    channel = {"schema": 1, "launcherVersion": 1, "brand": "ObreLin", "version": version, "manifestSha256": sha256(manifest),
               "manifestUrl": BASE + version + "/manifest.json", "filesBase": BASE + version + "/files/", "compatible": compatible}
    json.dump(channel, open(stable, "w"))
    if bundle:
        shutil.rmtree(os.path.join(bundle, "payload"), ignore_errors=True)
        shutil.copytree(game, os.path.join(bundle, "payload"))
        open(os.path.join(bundle, "manifest.json"), "wb").write(manifest)
        json.dump({"brand": "ObreLin", "version": version, "manifestSha256": sha256(manifest)}, open(os.path.join(bundle, "distribution.json"), "w"))
    print("published", version)


def serve(served):
    key, cert = "/etc/ssl/private/%s.key" % HOST, "/usr/local/share/ca-certificates/%s.crt" % HOST
    if not os.path.exists(key) or not os.path.exists(cert):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365", "-subj", "/CN=" + HOST,
                        "-addext", "subjectAltName=DNS:" + HOST, "-keyout", key, "-out", cert], check=True, capture_output=True)
        subprocess.run(["update-ca-certificates"], check=True, capture_output=True)
    if HOST not in open("/etc/hosts").read():
        open("/etc/hosts", "a").write("127.0.0.1 %s\n" % HOST)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    handler = lambda *a: http.server.SimpleHTTPRequestHandler(*a, directory=served)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("serving %s on https://%s/" % (served, HOST), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    {"publish": publish, "serve": serve}[sys.argv[1]](*sys.argv[2:])
