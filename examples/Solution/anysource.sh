#!/bin/sh
# The MPI program anysource.c in the form the verifier stand-in reads: rank ISP_RANK of
# ISP_NPROCS prints its MPI calls as "MPI <call> <peer> <line> <file>".
src="$(cd "$(dirname "$0")" && pwd)/anysource.c"
rank=$ISP_RANK
echo "MPI MPI_Init - 6 $src"
if [ "$rank" -eq 0 ]; then
    echo "MPI MPI_Recv * 10 $src"
    echo "MPI MPI_Recv 1 11 $src"
elif [ "$rank" -le 2 ]; then
    echo "MPI MPI_Send 0 13 $src"
fi
echo "MPI MPI_Finalize - 15 $src"
