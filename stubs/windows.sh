#!/usr/bin/env bash
# Stand-in for the Windows PC the programs run on (see shared/HOST.md of the project):
# lays out a machine folder with a system drive C:/, the PTE install tree, an event log,
# a registry and a keyring, sets the environment that maps them for Mono, and runs one
# program there:
#   windows.sh service | install [/u] | launcher ARGS... | updater INSTALLER-PATH
# MACHINE names the machine folder (default: machine/ at the repo root).
set -e
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
MACHINE=${MACHINE:-$root/machine}
mkdir -p "$MACHINE"
MACHINE=$(cd "$MACHINE" && pwd)
C="$MACHINE/C:"
reg="$MACHINE/registry/LocalMachine/software/the talvitec company/t.o.v.a. 8"
mkdir -p "$C/PTE/bin" "$C/PTE/boot" "$C/PTE/gpg" "$C/PTE/ext" "$MACHINE/eventlog" "$reg" "$MACHINE/gnupg" /usr/share/TALVITEC
chmod 700 "$MACHINE/gnupg"

[ -e "$C/BOOT.INI" ] || printf '%s\r\n' '[boot loader]' 'timeout=30' \
	'default=multi(0)disk(0)rdisk(0)partition(1)\WINDOWS' '[operating systems]' \
	'multi(0)disk(0)rdisk(0)partition(1)\WINDOWS="Microsoft Windows XP Professional" /fastdetect' > "$C/BOOT.INI"
for f in GRLDR TALVITEC8KRN.IMG TALVITEC8RT.IMG menu.lst; do
	[ -e "$C/PTE/boot/$f" ] || : > "$C/PTE/boot/$f"
done
exe="$root/EvbeRio/src/EvbeRio/bin/Debug/net48/EvbeRio.exe"
cmp -s "$exe" "$C/PTE/bin/EvbeRio.exe" || cp "$exe" "$C/PTE/bin/EvbeRio.exe"
cmp -s "$here/gpg.sh" "$C/PTE/gpg/gpg.exe" || cp "$here/gpg.sh" "$C/PTE/gpg/gpg.exe"
[ -e "$reg/values.xml" ] || cat > "$reg/values.xml" <<XML
<values>
<value name="JavaExe" type="string">$here/frontend.sh</value>
<value name="Install Path" type="string">$C/PTE</value>
<value name="Java Args" type="string">-jar frontend.jar</value>
</values>
XML

export MACHINE MONO_IOMAP=all SystemRoot=C:/WINDOWS GNUPGHOME="$MACHINE/gnupg"
export MONO_EVENTLOG_TYPE="local:$MACHINE/eventlog" MONO_REGISTRY_PATH="$MACHINE/registry"
cd "$MACHINE"
program=$1
shift || true
case "$program" in
service)
	exec mono-service --no-daemon -d:"$MACHINE" -l:"$MACHINE/service.lock" "$MACHINE/C:\\PTE\\bin\\EvbeRio.exe" ;;
install)
	exec mono /usr/lib/mono/4.5/installutil.exe "$@" C:/PTE/bin/EvbeRio.exe ;;
launcher)
	exec mono "$root/teltelor/src/cyrorex/bin/Debug/net48/cyrorex.exe" "$@" ;;
updater)
	exec mono "$root/teltelor/src/teltelor/bin/Debug/net48/teltelor.exe" "$@" ;;
*)
	echo "usage: $0 service | install [/u] | launcher ARGS... | updater INSTALLER-PATH" >&2
	exit 2 ;;
esac
