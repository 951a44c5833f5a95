# Stand-in for the graphviz package (PyPI), which the Pip resolver installs into its virtualenv
# beside pipdeptree. PyPI is not reachable here, and the pipdeptree stand-in writes its DOT output
# itself, so this package is empty. Tests pack it into a wheel of the version the resolver asks for.
