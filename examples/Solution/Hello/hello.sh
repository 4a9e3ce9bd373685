#!/bin/sh
# The example's C# program; the Visual Studio stand-in's build copies it to bin/Debug/Hello.exe.
echo "Hello from rank $ISP_RANK of $ISP_NPROCS"
