#!/usr/bin/env bash
# Start configuration of PowerHttpServer on this machine (run as root):
#  - the MariaDB database "power" and its user power/power on 127.0.0.1 (Config/Databases/{id});
#  - the registry value HKLM\Software\НТЦ Zendevio\Энергоресурсы InstallDir = this folder
#    (Mono keeps HKLM under /etc/mono/registry), so DBInfo finds Config/Power.ini here.
set -eu
here="$(cd "$(dirname "$0")" && pwd)/"

if ! mysqladmin ping >/dev/null 2>&1; then
  (service mariadb start || service mysql start || (mysqld_safe >/dev/null 2>&1 &)) >/dev/null 2>&1 || true
  for i in $(seq 30); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -u root <<'SQL'
CREATE DATABASE IF NOT EXISTS power CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'power'@'localhost' IDENTIFIED BY 'power';
CREATE USER IF NOT EXISTS 'power'@'127.0.0.1' IDENTIFIED BY 'power';
GRANT ALL PRIVILEGES ON power.* TO 'power'@'localhost';
GRANT ALL PRIVILEGES ON power.* TO 'power'@'127.0.0.1';
FLUSH PRIVILEGES;
SQL

cat > /tmp/powerhttpserver-setup.cs <<CS
class Setup
{
    static void Main()
    {
        var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\НТЦ Zendevio\Энергоресурсы");
        key.SetValue("InstallDir", "$here");
        key.Close();
        System.Console.WriteLine("InstallDir = " + Microsoft.Win32.Registry.LocalMachine
            .OpenSubKey(@"Software\НТЦ Zendevio\Энергоресурсы").GetValue("InstallDir"));
    }
}
CS
mcs -nologo -out:/tmp/powerhttpserver-setup.exe /tmp/powerhttpserver-setup.cs
mono /tmp/powerhttpserver-setup.exe
rm -f /tmp/powerhttpserver-setup.cs /tmp/powerhttpserver-setup.exe
