#!/usr/bin/env python3
# Stand-in for the kit's build script (stubs/kit). It translates and compiles nothing: it reads the
# input that the launcher put in <dest> (romfs/ and .calsatra-exefs/main), reports the stages, and
# writes the files that the launcher looks for, the game being a small script.
# Usage: make_game.py <dest> --jobs N [--warm-shaders] [--dlss] [--fsr4]
import argparse, hashlib, os

GAME = """#!/usr/bin/env python3
# Stand-in game written by the kit's stand-in make_game.py: it opens no window, writes its log and the
# frame and pause logs that the launcher's diagnostics ask for, and exits.
import os
with open("calsatra_log.txt", "a") as log:
    log.write("game started\\n")
for variable in ("RX_VK_FRAME_LOG", "CALSATRA_FRAME_TRACE_FILE"):
    if os.environ.get(variable):
        with open(os.environ[variable], "w") as trace:
            trace.write("frame,milliseconds\\n")
"""

parser = argparse.ArgumentParser()
parser.add_argument("dest")
parser.add_argument("--jobs", type=int, required=True)
for option in ("--warm-shaders", "--dlss", "--fsr4"):
    parser.add_argument(option, action="store_true")
options = parser.parse_args()


def stage(name):
    print("@@stage " + name, flush=True)


def write(name, data, mode=0o644):
    path = os.path.join(options.dest, name)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as output:
        output.write(data)
    os.chmod(path, mode)


def remove(name):
    path = os.path.join(options.dest, name)
    if os.path.exists(path):
        os.remove(path)


stage("read")
with open(os.path.join(options.dest, ".calsatra-exefs", "main"), "rb") as main:
    digest = hashlib.sha256(main.read())
romfs = os.path.join(options.dest, "romfs")
files = sorted(os.path.join(root, name) for root, _, names in os.walk(romfs) for name in names)
for index, path in enumerate(files, 1):
    with open(path, "rb") as data:
        digest.update(data.read())
    print(f"@@progress {index / len(files):.3f}", flush=True)
stage("lift")
stage("compile")
print(f"{len(files)} files with {options.jobs} jobs", flush=True)
stage("finish")
write("image.bin", digest.digest())
write("calsatra_vk.dll", b"stand-in renderer\n")
write("Calsatra-Ocarina.exe", GAME.encode(), 0o755)
if options.dlss:
    write(os.path.join("ngx", "nvngx_dlss.dll"), b"stand-in DLSS\n")
else:
    remove(os.path.join("ngx", "nvngx_dlss.dll"))
if options.fsr4:
    write(".calsatra-fsr", b"stand-in FSR 4\n")
else:
    remove(".calsatra-fsr")
if options.warm_shaders:
    stage("shaders")
print("@@progress 1", flush=True)
