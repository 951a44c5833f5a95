#!/usr/bin/env bash
# Installs the requirements one by one. PipCommandExecutor.ExecuteScriptCommand fills in the
# packages (packages[i:0] = requirement, packages[i:1] = its install command) and their count.
# stdout: pip's output plus one "Successfully installed <requirement>" line per installed requirement;
# stderr: the requirements that failed, one a line. Exits non-zero when any failed.
declare -A packages
{packages}
count={packagesCount}
failed=0
for ((i = 0; i < count; i++)); do
  requirement="${packages[$i:0]}"
  requirement="${requirement//\"/}"
  if output=$(eval "${packages[$i:1]}" 2>&1); then
    echo "$output" | grep "^Successfully installed"
    echo "Successfully installed ${requirement}"
  else
    echo "$requirement" >&2
    failed=1
  fi
done
exit $failed
