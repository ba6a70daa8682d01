#!/bin/sh
# Stand-in for a Project Server 2003 install: copies the folder laid out as its install
# (stubs/ProjectServer2003) to the working place given as the argument, and writes the registry
# value that points at it (under MONO_REGISTRY_PATH). The installers change the copy.
set -e
dest=$(realpath -m "$1")
mkdir -p "$dest"
cp -r "$(dirname "$0")/ProjectServer2003/." "$dest"
csharp -e "Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\Microsoft\\Office\\11.0\\MS Project\\Services\\Configuration\\Views Notification\").SetValue(\"Directory\", \"$dest/VIEWS/NOTIFICATION/QUEUE\");"
echo "Project Server 2003 stand-in in $dest"
