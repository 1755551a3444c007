#!/usr/bin/env python3
"""Stand-in mirror: packs the stand-in release in stubs/mirror/release the way Setup reads it.

All files, in index order, form one continuous stream, cut into blocks of BLOCK raw bytes; each
block is gzip-compressed with a fixed mtime and written to stubs/mirror/blocks as
<hex SHA-256 of the compressed bytes>.bin. src/index.json lists the blocks and the files.
Serve the blocks with: python3 -m http.server PORT --bind 127.0.0.1 -d stubs/mirror/blocks"""
import gzip, hashlib, json, os

BLOCK = 512
here = os.path.dirname(os.path.abspath(__file__))
release, blocks = os.path.join(here, "release"), os.path.join(here, "blocks")
paths = sorted(os.path.relpath(os.path.join(d, f), release).replace(os.sep, "/")
               for d, _, names in os.walk(release) for f in names)
files, stream = [], b""
for path in paths:
    with open(os.path.join(release, path), "rb") as f:
        data = f.read()
    files.append({"path": path, "size": len(data), "sha256": hashlib.sha256(data).hexdigest()})
    stream += data
os.makedirs(blocks, exist_ok=True)
index = {"blocks": [], "files": files}
for start in range(0, len(stream), BLOCK):
    raw = stream[start:start + BLOCK]
    packed = gzip.compress(raw, mtime=0)
    digest = hashlib.sha256(packed).hexdigest()
    with open(os.path.join(blocks, digest + ".bin"), "wb") as f:
        f.write(packed)
    index["blocks"].append({"hash": digest, "size": len(packed), "raw": len(raw)})
with open(os.path.join(here, "..", "..", "src", "index.json"), "w") as f:
    json.dump(index, f, indent=1)
    f.write("\n")
