#!/usr/bin/env bash
# Starts LeadTracker here on its stand-ins: PostgreSQL for SQL Server (stubs/db.sh, then a small
# sample) and stubs/SendGridStandIn for SendGrid at http://127.0.0.1:5025; then runs the program at
# http://127.0.0.1:5000, or at the URL given with --urls.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
bash "$here/db.sh" leadtracker
PGPASSWORD=leadtracker psql -v ON_ERROR_STOP=1 -q -h localhost -U leadtracker -d leadtracker <<'SQL'
INSERT INTO dbo.clients VALUES (1, 'Demo');
INSERT INTO dbo.users (username, password, clientid) VALUES ('demo', 'demo', 1);
INSERT INTO dbo.campaigns VALUES (1, 1, 'General', 'PHONE', 30, NULL), (2, 1, 'Ventas', 'EMAIL', 30, 'ventas@example.com');
SQL
cd "$here/SendGridStandIn"
setsid dotnet run --urls http://127.0.0.1:5025 &
sendgrid=$!
trap 'kill -- -$sendgrid' EXIT
cd "$here/../src"
dotnet run -- --SqlServerStandIn true \
  --ConnectionStrings:LeadTracker "Host=localhost;Username=leadtracker;Password=leadtracker;Database=leadtracker" \
  --MailSettings:Host http://127.0.0.1:5025 --MailSettings:ApiKey stand-in-key \
  --urls http://127.0.0.1:5000 "$@"
