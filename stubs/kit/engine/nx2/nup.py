#!/usr/bin/env python3
# Stand-in for the kit's NUP reader (stubs/kit). A stand-in archive is the four magic bytes that the
# launcher checks, then a zip of exefs/ and romfs/.
# Usage: nup.py <archive> --extract <folder> [--only exefs]
import argparse, os, zipfile


def open_archive(path, magic):
    with open(path, "rb") as archive:
        if archive.read(4) != magic:
            raise SystemExit(f"@@error {os.path.basename(path)} is not a {magic[:3].decode()} archive")
    # zipfile finds the zip after the magic bytes, as it does in a self-extracting archive.
    return zipfile.ZipFile(path)


def extract(archive, folder, only=None):
    members = [name for name in archive.namelist() if only is None or name.startswith(only + "/")]
    for index, name in enumerate(members, 1):
        archive.extract(name, folder)
        print(f"@@progress {index / len(members):.3f}", flush=True)


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("archive")
    parser.add_argument("--extract", required=True)
    parser.add_argument("--only")
    options = parser.parse_args()
    with open_archive(options.archive, b"NUP\x01") as archive:
        extract(archive, options.extract, options.only)
