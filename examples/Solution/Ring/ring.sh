#!/bin/sh
# Placeholder MPI program of the example solution (the verifier stand-in's trace form): each rank only starts and ends MPI.
echo "MPI MPI_Init - 3 ring.sh"
echo "MPI MPI_Finalize - 4 ring.sh"
