#!/bin/sh
# Stand-in for the TransServer's start batch: runs its launcher in the foreground.
cd "$(dirname "$0")" && ./ruby ElysiumTransServerService.rb start
