# Stand-in for the pipdeptree package (PyPI), which the Pip resolver installs into its virtualenv and
# runs as `python -m pipdeptree`. PyPI is not reachable here and Debian's pipdeptree fails on
# `--graph-output dot`. Tests pack this folder into a wheel of the version the resolver asks for.
# It lists the packages installed in the running environment and their requirements
# (importlib.metadata) in pipdeptree's text form, or in its DOT form with `--graph-output dot`;
# `-e a,b` leaves those packages out.
import re
import sys
from importlib.metadata import distributions

from pip._vendor.packaging.requirements import Requirement


def project_name(name):
    return re.sub(r"[^A-Za-z0-9.]+", "-", name)


def key(name):
    return project_name(name).lower()


def installed():
    packages = {}
    for dist in distributions():
        name = dist.metadata["Name"]
        if name and key(name) not in packages:
            packages[key(name)] = (project_name(name), dist.version, dist.requires or [])
    return packages


def graph(excluded):
    packages = {k: v for k, v in installed().items() if k not in excluded}
    edges = {}
    for k, (_, _, requires) in packages.items():
        edges[k] = []
        for line in requires:
            requirement = Requirement(line)
            if requirement.marker is not None and not requirement.marker.evaluate({"extra": ""}):
                continue
            child = key(requirement.name)
            if child in packages:
                edges[k].append((child, str(requirement.specifier) or "Any"))
    return packages, edges


def render_text(packages, edges):
    children = {child for targets in edges.values() for child, _ in targets}
    lines = []

    def walk(k, depth, seen):
        for child, spec in edges[k]:
            name, version, _ = packages[child]
            lines.append("  " * depth + "- %s [required: %s, installed: %s]" % (name, spec, version))
            if child not in seen:
                walk(child, depth + 1, seen | {child})

    for k in sorted(packages):
        if k not in children:
            lines.append("%s==%s" % packages[k][:2])
            walk(k, 1, {k})
    return "\n".join(lines)


def render_dot(packages, edges):
    lines = ["digraph {"]
    for k in sorted(packages):
        lines.append('\t"%s" [label="%s\\n%s"]' % (k, packages[k][0], packages[k][1]))
        for child, spec in edges[k]:
            lines.append('\t"%s" -> "%s" [label="%s"]' % (k, child, spec))
    lines.append("}")
    return "\n".join(lines)


def main(args=None):
    args = sys.argv[1:] if args is None else args
    excluded, dot = set(), False
    for i, arg in enumerate(args):
        if arg == "-e" and i + 1 < len(args):
            excluded = {key(name) for name in args[i + 1].split(",") if name}
        elif arg == "--graph-output" and i + 1 < len(args):
            dot = args[i + 1] == "dot"
    packages, edges = graph(excluded)
    print(render_dot(packages, edges) if dot else render_text(packages, edges))
    return 0
