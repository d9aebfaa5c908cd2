#!/bin/bash
# Builds and tests Telravio on a new database: drops the database "telravio", starts everything
# with start.sh, then runs the tests and closes with a line "N passed, N failed".
cd "$(dirname "$0")"
service mariadb start >/dev/null 2>&1 && mysql -e "DROP DATABASE IF EXISTS telravio"
bash start.sh || exit 1
# A local mail sink for the password notification test, unless something already takes mail on port 25.
if ! (exec 3<>/dev/tcp/127.0.0.1/25) 2>/dev/null; then
	python3 -u -m smtpd -n -c DebuggingServer 127.0.0.1:25 >/tmp/telravio-smtp.log 2>&1 &
fi
LANG=en_US.UTF-8 dotnet test tests/Telravio.Tests/Telravio.Tests.csproj -nologo 2>&1 | tee /tmp/telravio-test.log
rc=${PIPESTATUS[0]}
passed=$(grep -oE 'Passed: +[0-9]+' /tmp/telravio-test.log | tail -1 | grep -oE '[0-9]+')
failed=$(grep -oE 'Failed: +[0-9]+' /tmp/telravio-test.log | tail -1 | grep -oE '[0-9]+')
echo "${passed:-0} passed, ${failed:-0} failed"
[ -n "$passed" ] && [ "$passed" -gt 0 ] || rc=1
exit $rc
