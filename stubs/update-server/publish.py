#!/usr/bin/env python3
"""Lays out one release on the update-site stand-in (serve.py's folder).

From a folder that holds the files as they should stand in the install folder, it writes
  <root>/<AppName>/<version>/<path>.deploy   for each file,
  <root>/<AppName>/<version>/manifest.txt    the version, [FILES] path|sha256|size, and [DELETE]
                                              with the paths given by --delete,
  <root>/<AppName>/version.txt               the main app's path and "<version>|<description>|false".

Usage: publish.py --root SITE --app APPNAME --version 1.1.0 --from FOLDER
                  [--delete PATH ...] [--description TEXT] [--main App/POS.exe]
"""
import argparse, hashlib, os, shutil


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--root", required=True)
    parser.add_argument("--app", required=True)
    parser.add_argument("--version", required=True)
    parser.add_argument("--from", dest="source", required=True)
    parser.add_argument("--delete", nargs="*", default=[])
    parser.add_argument("--description", default="")
    parser.add_argument("--main", default="App/POS.exe")
    args = parser.parse_args()

    app_dir = os.path.join(args.root, args.app)
    release_dir = os.path.join(app_dir, args.version)
    if os.path.isdir(release_dir):
        shutil.rmtree(release_dir)
    os.makedirs(release_dir)

    lines = [args.version, "[FILES]"]
    for folder, _, names in os.walk(args.source):
        for name in sorted(names):
            source = os.path.join(folder, name)
            path = os.path.relpath(source, args.source).replace(os.sep, "/")
            target = os.path.join(release_dir, path + ".deploy")
            os.makedirs(os.path.dirname(target), exist_ok=True)
            shutil.copyfile(source, target)
            with open(source, "rb") as f:
                digest = hashlib.sha256(f.read()).hexdigest()
            lines.append("%s|%s|%d" % (path, digest, os.path.getsize(source)))
    if args.delete:
        lines += ["[DELETE]"] + args.delete

    with open(os.path.join(release_dir, "manifest.txt"), "w", newline="\n") as f:
        f.write("\n".join(lines) + "\n")
    with open(os.path.join(app_dir, "version.txt"), "w", newline="\n") as f:
        f.write("%s\n%s|%s|false\n" % (args.main, args.version, args.description))


if __name__ == "__main__":
    main()
