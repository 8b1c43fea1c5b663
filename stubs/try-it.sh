#!/bin/sh
# Starts two stand-in devices and the finder; run inside the private loopback-only namespace (see README).
device=stubs/G2Device/bin/Debug/net48/G2Device.exe
mono $device "G2 bench" 00:11:22:33:44:55 "4.1.2" 127.0.0.2 & g2=$!
mono $device --tcp "Vision box" 0A0B0C0D0E0F "Vision 2.0" 127.0.0.3 & vision=$!
xvfb-run -a mono src/bin/Debug/net48/G2Finder.exe
status=$?
kill $g2 $vision
exit $status
