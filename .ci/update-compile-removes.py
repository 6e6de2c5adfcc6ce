#!/usr/bin/env python3
"""Rewrites the <Compile Remove> block of src/Eltador.ViewModels.csproj: builds the library, removes every file of src/
that has errors (with the first error as what it waits for), and repeats until the library builds.
Files already in the block stay there (with their reasons) unless --retry is given (then every file is tried again).
Run from the repository root: python3 .ci/update-compile-removes.py [--retry]"""
import re, subprocess, sys, os

PROJ = "src/Eltador.ViewModels.csproj"
BEGIN = "  <!-- Files of the first commit left out of the build, each with why (a file that does not compile yet names what it waits for). This list only shrinks. -->\n  <ItemGroup>\n"
END = "  </ItemGroup>\n"

def read():
    t = open(PROJ).read()
    i = t.index(BEGIN) + len(BEGIN)
    j = t.index(END, i)
    removed = dict(re.findall(r'<Compile Remove="([^"]+)" />(?:\s*<!-- (.*?) -->)?', t[i:j]))
    return t, i, j, removed

def write(removed):
    t, i, j, _ = read()
    body = "".join(f'    <Compile Remove="{f}" /> <!-- {why} -->\n' for f, why in sorted(removed.items()))
    open(PROJ, "w").write(t[:i] + body + t[j:])

def build():
    r = subprocess.run(["dotnet", "build", PROJ, "-nologo", "-v:q", "-clp:NoSummary"], capture_output=True, text=True)
    return r.returncode, r.stdout + r.stderr

def main():
    _, _, _, removed = read()
    if "--retry" in sys.argv:
        removed = {}
    src = os.path.abspath("src") + "/"
    for round in range(60):
        write(removed)
        code, out = build()
        errs = {}
        other = []
        for line in out.splitlines():
            m = re.match(r"\s*(/[^(]+)\(\d+,\d+\): error (CS\d+): (.*?)( \[.*\])?$", line)
            if not m:
                if ": error " in line: other.append(line)
                continue
            path, code_, msg = m.group(1), m.group(2), m.group(3)
            if path.startswith(src):
                rel = path[len(src):]
                if "/obj/" in "/" + rel: other.append(line); continue
                why = re.sub(r" \(are you missing [^)]*\)", "", f"{code_}: {msg}")
                errs.setdefault(rel, why.replace("--", "- -").replace('"', "'")[:160])
            else:
                other.append(line)
        if not errs:
            if code == 0:
                print(f"builds; {len(removed)} files in the Compile Remove block")
                return 0
            print("\n".join(sorted(set(other))[:40])); return 1
        removed.update(errs)
        print(f"round {round}: removed {len(errs)} more, {len(removed)} in all")
    return 1

sys.exit(main())
