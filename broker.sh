#!/usr/bin/env bash
# Starts the real ActiveMQ broker from Debian's package `activemq`, with a STOMP connector on
# 127.0.0.1:61613 and no persistence, unless something already listens there.
set -eu
jar() { dpkg -L activemq 2>/dev/null | grep '/bin/activemq.jar$'; }
if [ -z "$(jar)" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y activemq
fi
listening() { (exec 3<>/dev/tcp/127.0.0.1/61613) 2>/dev/null; }
listening && exit 0
H=$(dirname "$(dirname "$(jar)")")
D=$(mktemp -d)
nohup java -Dactivemq.home="$H" -Dactivemq.base="$D" -Dactivemq.conf="$D" -Dactivemq.data="$D/data" \
  -Dactivemq.classpath="$H/lib/" -jar "$H/bin/activemq.jar" start \
  "broker:(stomp://127.0.0.1:61613)?persistent=false&useJmx=false" >"$D/broker.log" 2>&1 </dev/null &
for _ in $(seq 60); do listening && exit 0; sleep 1; done
cat "$D/broker.log" >&2
exit 1
