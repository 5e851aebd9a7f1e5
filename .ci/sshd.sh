#!/usr/bin/env bash
# Installs and starts OpenSSH's sshd on 127.0.0.1:22 with the test user the SSH tests log in as.
set -e
if [ ! -x /usr/sbin/sshd ]; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y openssh-server
fi
id scriptbot >/dev/null 2>&1 || useradd -m -s /bin/bash scriptbot
echo 'scriptbot:scriptbot' | chpasswd
mkdir -p /run/sshd
ssh-keygen -A >/dev/null
if ! (exec 3<>/dev/tcp/127.0.0.1/22) 2>/dev/null; then
	/usr/sbin/sshd -o ListenAddress=127.0.0.1 -o Port=22 -o PasswordAuthentication=yes -o KbdInteractiveAuthentication=yes
fi
