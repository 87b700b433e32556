#!/usr/bin/env python3
"""Refreshes the left-out list in Game.csproj: builds src/ and leaves out, round by round, each file that
does not compile, until the rest builds. Usage: python3 tools/buildlist.py [--keep FILE ...]
(--keep: files that stay out whatever happens, e.g. a duplicate copy of a class, with reason 'duplicate')."""
import re, subprocess, sys, os, collections
ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
PROJ = os.path.join(ROOT, 'Game.csproj')
BEGIN, END = '<!-- BEGIN left-out -->', '<!-- END left-out -->'
ERR = re.compile(r'^(.*?)\((\d+),\d+\): error (CS\d+): (.*?) \[')

def current():
    s = open(PROJ).read()
    block = s[s.index(BEGIN):s.index(END)]
    return dict(re.findall(r'<Compile Remove="([^"]+)" />\s*<!-- (.*?) -->', block))

def write(out):
    s = open(PROJ).read()
    lines = ''.join('    <Compile Remove="%s" /> <!-- %s -->\n' % (f, out[f].replace('--', '-')) for f in sorted(out))
    s = s[:s.index(BEGIN) + len(BEGIN)] + '\n' + lines + '    ' + s[s.index(END):]
    open(PROJ, 'w').write(s)

def build():
    env = dict(os.environ, BUILD_ROOT=os.environ.get('BUILD_ROOT', '/tmp/buildlist'))
    r = subprocess.run(['dotnet', 'build', PROJ, '-clp:NoSummary', '-nologo', '-v:q'], cwd=ROOT, env=env,
                       stdout=subprocess.PIPE, stderr=subprocess.STDOUT, universal_newlines=True)
    errs = collections.defaultdict(list)
    for line in r.stdout.splitlines():
        m = ERR.match(line.strip())
        if m:
            path = os.path.relpath(m.group(1), ROOT)
            errs[path].append((m.group(3), m.group(4)))
    return r.returncode, errs, r.stdout

def reason(es):
    missing = []
    for code, msg in es:
        if code in ('CS0246', 'CS0234', 'CS0103'):
            m = re.search(r"name '([^']+)'", msg)
            if m and m.group(1) not in missing: missing.append(m.group(1))
    if missing: return 'missing ' + ', '.join(missing[:6]) + (' ...' if len(missing) > 6 else '')
    code, msg = es[0]
    return code + ' ' + msg[:110]

def main():
    keep = sys.argv[sys.argv.index('--keep') + 1:] if '--keep' in sys.argv else []
    old = current()
    out = {f: r for f, r in old.items() if r.startswith('duplicate')}
    for f in keep: out[f] = 'duplicate'
    while True:
        write(out)
        rc, errs, log = build()
        if rc == 0 and not errs: break
        bad = {f: e for f, e in errs.items() if f.startswith('src')}
        other = [f for f in errs if not f.startswith('src')]
        if other or not bad:
            print(log[-3000:]); print('errors outside src/:', other); sys.exit(1)
        for f, e in bad.items(): out[f] = reason(e)
        print('left out %d files' % len(out), flush=True)
    grown = [f for f in out if f not in old and old]
    print('build ok; %d files left out (%d newly)' % (len(out), len(grown)))

main()
