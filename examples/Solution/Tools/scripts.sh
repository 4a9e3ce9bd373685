#!/bin/sh
# The example's F# project (the ISP add-on refuses F# projects).
