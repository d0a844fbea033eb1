#!/bin/sh
# Records the tablet's camera into an .mp4 for a fixed 10 s (HomeController links the file 30 s after
# the pass). Arguments: output path, tablet host.
ffmpeg -nostdin -loglevel error -y -i "http://$2:5106/camera" -t 10 -c:v libx264 -preset ultrafast -an "$1"
