#!/usr/bin/python3
# Writes the example's inputs once: ref.fa (one random 2 kb contig) and 200 read pairs drawn
# from it (50 bases each, fragments of 200-300 bases; read 2 is the reverse strand).
import random
random.seed(1)
ref = "".join(random.choice("ACGT") for _ in range(2000))
with open("ref.fa", "w") as f:
    f.write(">chrE\n" + "".join(ref[i:i + 60] + "\n" for i in range(0, len(ref), 60)))
rc = lambda s: s[::-1].translate(str.maketrans("ACGT", "TGCA"))
with open("reads_1.fq", "w") as r1, open("reads_2.fq", "w") as r2:
    for n in range(200):
        size = random.randint(200, 300)
        start = random.randint(0, len(ref) - size)
        r1.write(f"@p{n}/1\n{ref[start:start + 50]}\n+\n{'I' * 50}\n")
        r2.write(f"@p{n}/2\n{rc(ref[start + size - 50:start + size])}\n+\n{'I' * 50}\n")
