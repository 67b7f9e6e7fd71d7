#!/bin/sh
# Stand-in for the Java front end that the launcher starts: it appends one line to
# $MACHINE/frontend.log with its working folder and each argument in brackets.
line=$(pwd)
for arg
do
	line="$line [$arg]"
done
echo "$line" >> "$MACHINE/frontend.log"
