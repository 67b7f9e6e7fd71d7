#!/bin/sh
# Stand-in for the gpg.exe of a Windows install: the service passes Windows paths, so each
# '\' in the arguments becomes '/' before they are handed on to Debian's gpg.
for arg
do
	shift
	set -- "$@" "$(printf '%s' "$arg" | tr '\\' '/')"
done
exec gpg "$@"
