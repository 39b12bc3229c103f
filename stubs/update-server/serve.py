"""Stand-in for the maker's update server (updates.example), which can't be had here.

`serve.py package <install folder> <folder> <version>` builds the update package from the install
folder, a zip whose top folder ClippieCom/ holds bin/ and the installation's own files (no
protected folder, no logs or launchers), and writes the manifest beside it: VERSION, URL and
SHA256 in the KEY=value form the Manager reads.
`serve.py serve <folder> <certificate.pem>` serves that folder over HTTPS on 127.0.0.1:443.
"""
import functools
import hashlib
import http.server
import os
import ssl
import sys
import zipfile


def package(install, folder, version):
    os.makedirs(folder, exist_ok=True)
    name = "ClippieCom-%s.zip" % version
    path = os.path.join(folder, name)
    with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as archive:
        archive.writestr("ClippieCom/bin/", "")
        for entry in sorted(os.listdir(install)):
            if os.path.isfile(os.path.join(install, entry)) and not entry.endswith(".log") \
                    and not entry.startswith(("_Start Clippie ", "_Stop Clippie ")):
                archive.write(os.path.join(install, entry), "ClippieCom/" + entry)
    with open(path, "rb") as data:
        digest = hashlib.sha256(data.read()).hexdigest().upper()
    with open(os.path.join(folder, "version.txt"), "w") as manifest:
        manifest.write("VERSION=%s\nURL=https://updates.example/clippiecom/%s\nSHA256=%s\n" % (version, name, digest))


def serve(folder, certificate):
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder))
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(certificate)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    package(*sys.argv[2:]) if sys.argv[1] == "package" else serve(*sys.argv[2:])
