#!/usr/bin/env bash
# Starts the SQL Server stand-in on 127.0.0.1:14330 with data/fiyat.db, then the app under the phone stand-in.
set -e
cd "$(dirname "$0")"
mkdir -p data
dotnet build stubs/SqlServer -nologo -v q -clp:"ErrorsOnly;NoSummary"
dotnet build stubs/Host -nologo -v q -clp:"ErrorsOnly;NoSummary"
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 data/fiyat.db &
trap 'kill $!' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; do kill -0 $! && sleep 0.2; done
FIYATPANO_DB="Data Source=127.0.0.1,14330;Initial Catalog=28ALTIN;User ID=app_user;Password=local;Encrypt=False" \
    dotnet stubs/Host/bin/Debug/net10.0/Host.dll data/fiyatpano.prefs
