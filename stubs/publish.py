#!/usr/bin/env python3
"""Stand-in for the update server's publisher: lays a content folder holding Client/ and Source/
trees out as the launcher's update server serves it (files/client/..., files/source/..., .zst
copies made by zstd when asked, banners/..., the launcher exe) and writes manifest.json with the
sizes and SHA-256 of the files it wrote. Serve the output with a plain static HTTP server, e.g.
python3 -m http.server --bind 127.0.0.1 --directory OUT."""
import argparse
import hashlib
import json
import os
import shutil
import subprocess


def digest(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()


def main():
    p = argparse.ArgumentParser(description=__doc__)
    p.add_argument("--content", required=True, help="folder holding Client/ and Source/")
    p.add_argument("--out", required=True, help="folder to serve")
    p.add_argument("--publish", type=int, help="publish id")
    p.add_argument("--version", help="content version")
    p.add_argument("--description")
    p.add_argument("--notes")
    p.add_argument("--launcher", help="launcher exe to offer")
    p.add_argument("--launcher-version")
    p.add_argument("--min-launcher")
    p.add_argument("--banner", action="append", default=[], help="banner image; its key is the file name")
    p.add_argument("--forced-banner", help="key of the banner to force")
    p.add_argument("--zstd", action="store_true", help="serve files zstd-compressed")
    a = p.parse_args()

    os.makedirs(a.out, exist_ok=True)
    manifest = {"version": a.version, "publish": a.publish, "description": a.description,
                "notes": a.notes, "minLauncher": a.min_launcher, "encoding": None,
                "launcher": None, "files": [], "banners": []}

    for root in ("Client", "Source"):
        base = os.path.join(a.content, root)
        for folder, _, names in sorted(os.walk(base)):
            for name in sorted(names):
                rel = os.path.relpath(os.path.join(folder, name), base).replace(os.sep, "/")
                target = os.path.join(a.out, "files", root.lower(), rel)
                os.makedirs(os.path.dirname(target), exist_ok=True)
                shutil.copyfile(os.path.join(folder, name), target)
                entry = {"root": root, "path": rel, "size": os.path.getsize(target), "sha256": digest(target)}
                if a.zstd:
                    subprocess.run(["zstd", "-q", "-f", target, "-o", target + ".zst"], check=True)
                    entry.update(encoding="zstd", compressedSize=os.path.getsize(target + ".zst"),
                                 compressedSha256=digest(target + ".zst"))
                manifest["files"].append(entry)

    if a.launcher:
        target = os.path.join(a.out, "FenleDor.exe")
        shutil.copyfile(a.launcher, target)
        manifest["launcher"] = {"version": a.launcher_version, "url": "FenleDor.exe", "encoding": None,
                                "size": os.path.getsize(target), "sha256": digest(target),
                                "compressedSize": 0, "compressedSha256": None}

    for image in a.banner:
        name = os.path.basename(image)
        key = os.path.splitext(name)[0]
        target = os.path.join(a.out, "banners", name)
        os.makedirs(os.path.dirname(target), exist_ok=True)
        shutil.copyfile(image, target)
        manifest["banners"].append({"key": key, "url": "banners/" + name, "sha256": digest(target),
                                    "forced": key == a.forced_banner})

    with open(os.path.join(a.out, "manifest.json"), "w") as f:
        json.dump(manifest, f, indent=2)
    print(f"published {len(manifest['files'])} file(s), {len(manifest['banners'])} banner(s) to {a.out}")


if __name__ == "__main__":
    main()
