#!/usr/bin/env python3
"""Sample to try every job on: stand-ins for an installed client app and for the maker's packages.

Usage: python3 stubs/sample.py DIR   (after `dotnet build LorriRa.slnx -c Release`)
Lays out in DIR:
  app/     an install around the stand-in app exe (stubs/app/app.c, built with cc)
  helper/  the built helper, its drill manifest rescue-latest.json and the packages it names
  packs/   what the update stand-in (stubs/UpdateServer) serves for pro and mid
Sizes and sha512 are computed from the files written here.
"""
import hashlib, json, os, shutil, subprocess, sys, time, zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
CHANNELS = ["dingtalk", "feishu", "openclaw-weixin", "qqbot", "wecom"]
BROKEN = "wecom"


def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data.encode() if isinstance(data, str) else data)


def digest(path):
    with open(path, "rb") as f:
        data = f.read()
    return hashlib.sha512(data).hexdigest(), len(data)


def zip_with_manifest(zpath, manifest, files):
    """files: {name inside the zip: text}; manifest gets a files list with sha512 and size."""
    os.makedirs(os.path.dirname(zpath), exist_ok=True)
    manifest["files"] = [{"path": rel, "sha512": hashlib.sha512(t.encode()).hexdigest(), "size": len(t.encode())}
                         for rel, t in files.items()]
    with zipfile.ZipFile(zpath, "w") as z:
        z.writestr("manifest.json", json.dumps(manifest))
        for rel, text in files.items():
            z.writestr(manifest["payloadRoot"] + "/" + rel, text)
    sha, size = digest(zpath)
    return {"version": manifest.get("version"), "url": "packages/" + os.path.basename(zpath), "sha512": sha, "size": size}


def channel_files(name, version):
    return {"openclaw.plugin.json": json.dumps({"id": name, "extensions": ["index.js"]}),
            "package.json": json.dumps({"name": name, "version": version}),
            "index.js": "// %s channel %s\n" % (name, version),
            "node_modules/ws/index.js": "module.exports = {};\n"}


def resources(version):
    return {"app.asar": "sample shell %s\n" % version * 64, "locales/zh-CN.pak": "zh-CN %s\n" % version,
            "app-update.yml": "version: %s\n" % version}


def main(root):
    root = os.path.abspath(root)
    app, helper, packs = (os.path.join(root, n) for n in ("app", "helper", "packs"))
    for d in (app, helper, packs):
        shutil.rmtree(d, ignore_errors=True)

    # The install: stand-in exe, resources, licence, resource pointers and the channel folders.
    os.makedirs(app)
    subprocess.check_call(["cc", "-o", os.path.join(app, "柠檬虾.exe"), os.path.join(HERE, "app", "app.c")])
    for rel, text in resources("1.0.0").items():
        write(os.path.join(app, "resources", rel), text)
    write(os.path.join(app, "Data", "auth", "dongle.lic"), '{"edition":"pro"}')
    rv = os.path.join(app, "Data", "resource-versions")
    for ver, name, stamp in (("1.1.0", "current.json", "appliedAt"), ("1.0.0", "previous.json", "savedAt")):
        vdir = os.path.join(rv, "versions", "res-" + ver)
        write(os.path.join(vdir, "core", "main.js"), "// core %s\n" % ver)
        write(os.path.join(vdir, "VERSION"), ver)
        write(os.path.join(rv, name), json.dumps({"version": ver, "dir": vdir, "entries": ["core", "VERSION"],
                                                  stamp: int(time.time() * 1000)}))
    oc = os.path.join(app, "Data", ".openclaw")
    write(os.path.join(oc, "openclaw.json"), json.dumps({"channels": {n: {"enabled": True} for n in CHANNELS}}))
    for name in CHANNELS:
        for rel, text in channel_files(name, "0.9.0").items():
            if not (name == BROKEN and rel == "index.js"):
                write(os.path.join(oc, "extensions", name, rel), text)

    # The helper's folder: built exe, drill manifest and the packages it names.
    build = os.path.join(HERE, "..", "src", "bin", "Release", "net48")
    shutil.copytree(build, helper)
    pkg = os.path.join(helper, "packages")
    nodes = {}
    for ed in ("pro", "mid"):
        nodes[ed] = zip_with_manifest(os.path.join(pkg, "rescue-%s-2.0.0.zip" % ed),
                                      {"version": "2.0.0", "edition": ed, "payloadRoot": "payload/resources"},
                                      resources("2.0.0-" + ed))
    files = {}
    for name in CHANNELS:
        files.update({name + "/" + rel: t for rel, t in channel_files(name, "1.0.0").items()})
    nodes["channel"] = zip_with_manifest(os.path.join(pkg, "channel-1.0.0.zip"),
                                         {"version": "1.0.0", "payloadRoot": "payload/extensions"}, files)
    write(os.path.join(helper, "rescue-latest.json"), json.dumps(nodes, indent=2))

    # The packs the update stand-in serves.
    for ed in ("pro", "mid"):
        write(os.path.join(packs, ed, "app-2.1.0.asar"), "sample shell 2.1.0-%s\n" % ed * 64)
        with zipfile.ZipFile(os.path.join(packs, ed, "resources-1.2.0.zip"), "w") as z:
            z.writestr("core/main.js", "// core 1.2.0 %s\n" % ed)
            z.writestr("VERSION", "1.2.0")
    print("sample laid out in " + root)


if __name__ == "__main__":
    if len(sys.argv) != 2:
        sys.exit(__doc__)
    main(sys.argv[1])
