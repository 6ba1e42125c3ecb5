#!/usr/bin/env bash
# Stand-in for WeChat: its child holds the live page PAGEFILE in memory, as WeChat's renderer does.
# Usage: wechat-standin.sh PAGEFILE. Prints the child's pid; its own pid is the --pid to give. Runs until stopped.
( held=$(cat "$1"); while sleep 1; do :; done ) &
child=$!
trap 'kill $child; exit' EXIT TERM INT
echo "$child"
wait
