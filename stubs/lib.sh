# Shared by the stand-ins in stubs/ (sourced, not run).
# CALLER: the working folder of the program that started the stand-in (its parent, mono).
# The engine names paths such as V:\ relative to that folder, and Mono drops the backslashes
# outside quotes (V:\/VaultData\docs arrives as V:/VaultDatadocs): resolve finds the path meant.
CALLER=$(readlink -f "/proc/$PPID/cwd")

# resolve PATH: each part is matched exactly, or else to the entry whose name is the same once
# backslashes are left out; a part that does not exist yet is kept as it is.
resolve() {
  local dir= part e found
  case $1 in /*) ;; *) dir=$CALLER ;; esac
  local IFS=/
  set -f; local parts=($1); set +f
  IFS=' '
  shopt -s nullglob dotglob
  for part in "${parts[@]}"; do
    [ -z "$part" ] && continue
    found=$dir/$part
    if [ ! -e "$found" ] && [ ! -L "$found" ]; then
      for e in "$dir"/*; do
        e=${e##*/}
        if [ "${e//\\/}" = "${part//\\/}" ]; then found=$dir/$e; break; fi
      done
    fi
    dir=$found
  done
  printf '%s\n' "${dir:-/}"
}

# The record of a password that a stand-in container begins with.
volume_header() {
  printf 'VAULTKEEPER-STUB-VOLUME\n%s\n' "$(printf %s "$1" | sha512sum | cut -d' ' -f1)"
}
