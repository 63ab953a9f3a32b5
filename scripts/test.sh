#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono and Xvfb inside a private network namespace.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
dotnet build Ralvirix.Telnezo.Common.DLNA.slnx -c Release -nologo -v q

. scripts/netns.sh
run=$(mktemp -d /tmp/handouts-test.XXXXXX)
make_netns "handouts-test-$$"
trap 'drop_netns; rm -rf "$run"' EXIT

runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
set +e
in_netns "$run" xvfb-run -a mono "$runner" \
  tests/Ralvirix.Telnezo.Common.DLNA.Tests/bin/Release/net48/Ralvirix.Telnezo.Common.DLNA.Tests.dll \
  -parallel none -xml "$run/results.xml" "$@"
status=$?
set -e

passed=$(grep -o 'passed="[0-9]*"' "$run/results.xml" | head -1 | grep -o '[0-9]*' || echo 0)
failed=$(grep -o 'failed="[0-9]*"' "$run/results.xml" | head -1 | grep -o '[0-9]*' || echo 0)
echo "$passed passed, $failed failed"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$passed" -gt 0 ]
