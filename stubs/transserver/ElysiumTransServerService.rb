# Stand-in for the TransServer's launcher, run by "ruby", a copy of the system shell.
# "start" reads ../config/k2server.ini and starts Kloggr and each Rails member ("Rails <port>" from
# the start port on) as two processes each of ruby.exe, a copy of sleep, with
# ELY_ATS_PROCESS_UNIQUE_KEY set to that name, and stays until they end.
# "stop" ends the launcher, which ends its processes.
pidfile=../transserver.pid
ini() { sed -n "s/^$1 *= *//p" ../config/k2server.ini | tr -d '\r'; }
run() {
    for copy in 1 2; do
        ELY_ATS_PROCESS_UNIQUE_KEY="$1" ./ruby.exe infinity &
        pids="$pids $!"
    done
}
case "$1" in
start)
    port=$(ini BalancerMemberStartPort)
    num=$(ini BalancerMemberNum)
    pids=""
    run Kloggr
    i=0
    while [ "$i" -lt "$num" ]; do
        run "Rails $((port + i))"
        i=$((i + 1))
    done
    # The pids are kept: the shell's job list is not there inside a trap.
    trap 'kill $pids; exit 0' TERM INT
    echo $$ > "$pidfile"
    wait
    ;;
stop)
    kill "$(cat "$pidfile")" && rm -f "$pidfile"
    ;;
esac
