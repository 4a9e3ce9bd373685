#!/bin/sh
# The MPI program ring.c in the form the verifier stand-in reads: rank ISP_RANK of ISP_NPROCS
# prints its MPI calls as "MPI <call> <peer> <line> <file>".
src="$(cd "$(dirname "$0")" && pwd)/ring.c"
rank=$ISP_RANK
size=$ISP_NPROCS
echo "MPI MPI_Init - 6 $src"
if [ "$rank" -eq 0 ]; then
    echo "MPI MPI_Send $((1 % size)) 10 $src"
    echo "MPI MPI_Recv $((size - 1)) 11 $src"
else
    echo "MPI MPI_Recv $((rank - 1)) 13 $src"
    echo "MPI MPI_Send $(((rank + 1) % size)) 14 $src"
fi
echo "MPI MPI_Barrier - 16 $src"
echo "MPI MPI_Finalize - 17 $src"
echo "rank $rank of $size passed the token"
