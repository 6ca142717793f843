#!/usr/bin/env bash
# Builds the program and the tests, then runs them under Mono and Xvfb. The tests that call the
# program's classes in this process find SoftHSM under the module names through LD_LIBRARY_PATH.
set -eu
cd "$(dirname "$0")/.."
dotnet build ZalmeTra.csproj -v q -nologo
dotnet build tests/ZalmeTra.Tests.csproj -v q -nologo
out=tests/bin/Debug/net48
# The xunit runner is copied beside the tests, so that the entry executable, beside which the
# program keeps its rejected-PIN files, is in the test folder.
cp -n ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/* "$out"/
links=$(mktemp -d)
for name in asepkcs.dll eTPKCS11.dll; do ln -s /usr/lib/softhsm/libsofthsm2.so "$links/c:\\Windows\\System32\\$name"; done
export LD_LIBRARY_PATH="$links${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
xvfb-run -a mono "$out/xunit.console.exe" "$out/ZalmeTra.Tests.dll" -noappdomain -parallel none "$@"
