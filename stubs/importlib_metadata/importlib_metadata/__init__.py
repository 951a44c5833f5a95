# Stand-in for the importlib_metadata package (PyPI), which the Pip resolver installs into its
# virtualenv to read a project's Provides-Extra and Requires-Dist. PyPI is not reachable here; this
# hands on to the standard library's importlib.metadata, which does that work. Tests pack it into a wheel.
from importlib.metadata import *  # noqa: F401,F403
