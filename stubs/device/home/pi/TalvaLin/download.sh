#!/bin/sh
# Stand-in for the device's video download script: prints the three video loops it was given, downloads nothing.
echo "${0##*/} $*"
