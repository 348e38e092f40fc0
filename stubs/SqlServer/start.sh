#!/bin/bash
# Stand-in for SQL Server: starts MariaDB, loads suite.sql, builds and (re)starts the TDS front on the port in settings.json.
set -e
LsDir=$(cd "$(dirname "$0")" && pwd)
LsRun=$LsDir/run
mkdir -p "$LsRun"
LiPort=$(sed -n 's/.*"Port": *\([0-9]*\).*/\1/p' "$LsDir/settings.json")

# MariaDB: started when its socket does not answer.
if ! mariadb-admin -uroot ping >/dev/null 2>&1; then
    service mariadb start >/dev/null 2>&1 || (mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld && mysqld_safe >/dev/null 2>&1 &)
    for LiTry in $(seq 60); do mariadb-admin -uroot ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -uroot -e "CREATE USER IF NOT EXISTS 'pelnelin'@'localhost' IDENTIFIED BY 'pelnelin';
CREATE USER IF NOT EXISTS 'pelnelin'@'127.0.0.1' IDENTIFIED BY 'pelnelin';
GRANT ALL PRIVILEGES ON *.* TO 'pelnelin'@'localhost' WITH GRANT OPTION;
GRANT ALL PRIVILEGES ON *.* TO 'pelnelin'@'127.0.0.1' WITH GRANT OPTION;"
if [ -f "$LsDir/suite.sql" ]; then mariadb -uroot < "$LsDir/suite.sql"; fi

# The front: stopped if running, built, started, and waited for.
if [ -f "$LsRun/front.pid" ] && kill -0 "$(cat "$LsRun/front.pid")" 2>/dev/null; then
    kill "$(cat "$LsRun/front.pid")"
    while kill -0 "$(cat "$LsRun/front.pid")" 2>/dev/null; do sleep 0.2; done
fi
dotnet build "$LsDir/SqlServer.csproj" -c Release -v quiet -nologo -o "$LsDir/bin/out" >"$LsRun/build.log" 2>&1 || { cat "$LsRun/build.log"; exit 1; }
nohup dotnet "$LsDir/bin/out/SqlServer.dll" "$LsDir/settings.json" >"$LsRun/front.log" 2>&1 &
echo $! >"$LsRun/front.pid"
for LiTry in $(seq 100); do
    if (exec 3<>/dev/tcp/127.0.0.1/$LiPort) 2>/dev/null; then echo "SQL Server stand-in on 127.0.0.1,$LiPort (log $LsRun/front.log)"; exit 0; fi
    kill -0 "$(cat "$LsRun/front.pid")" 2>/dev/null || break
    sleep 0.2
done
cat "$LsRun/front.log"; exit 1
