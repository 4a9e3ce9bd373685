#!/bin/sh
# The example's static library; the Visual Studio stand-in's build copies it to the library's output file.
