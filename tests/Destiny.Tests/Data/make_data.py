# Makes the test sample once (run with Debian's python3, which has scipy): a weighting table,
# the region CSV and the XYZ matrices. The masks Sky.png (top row) and Grass.png (lower left 2 by
# 2), black in the region, were drawn once with System.Drawing.
import math, numpy, scipy.io

def lobe(nm, mu, s1, s2):
    return math.exp(-0.5 * ((nm - mu) / (s1 if nm < mu else s2)) ** 2)

rows = []
for nm in range(360, 790, 10):
    x = 1.056 * lobe(nm, 599.8, 37.9, 31.0) + 0.362 * lobe(nm, 442.0, 16.0, 26.7) - 0.065 * lobe(nm, 501.1, 20.4, 26.2)
    y = 0.821 * lobe(nm, 568.8, 46.9, 40.5) + 0.286 * lobe(nm, 530.9, 16.3, 31.1)
    z = 1.217 * lobe(nm, 437.0, 11.8, 36.0) + 0.681 * lobe(nm, 459.0, 26.0, 13.8)
    rows.append("%.5f,%.5f,%.5f" % (x, y, z))
sample = "3\n4,3\n95.047,100,108.883\n" + "\n".join(rows) + "\n4,3\n"
curve = ",".join(["50"] * 31)
csv = '"Sky",1,%s\n"Grass",1,%s\n"Ignored",0,%s\n' % (curve, curve, curve)

for folder, dtype, compress, shift in (("a", numpy.float32, False, 0.0), ("b", numpy.float64, True, 7.5)):
    open("Sample/%s/sampleXYZ.txt" % folder, "w").write(sample)
    open("Sample/%s/regions.csv" % folder, "w").write(csv)
    for axis, base in (("X", 20.0), ("Y", 25.0), ("Z", 30.0)):
        m = numpy.zeros((4, 3), dtype=dtype)  # indexed [x, y]
        for x in range(4):
            for y in range(3):
                # In a the top row is one color; in b it is not.
                m[x, y] = base + shift + (3 * x if shift or y else 0) + 11 * y
        scipy.io.savemat("Sample/%s/sampleXYZ_%s.mat" % (folder, axis), {"sampleXYZ_" + axis: m}, do_compression=compress)
