# Stand-in for pipdeptree (see __init__.py): entry point of `python -m pipdeptree`.
import sys

from pipdeptree import main

sys.exit(main())
