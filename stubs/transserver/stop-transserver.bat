#!/bin/sh
# Stand-in for the TransServer's stop batch: ends its launcher and all its processes.
cd "$(dirname "$0")" && ./ruby ElysiumTransServerService.rb stop
