#!/usr/bin/env python3
"""Writes the replay files of the example.

python3 example/generate.py              events.csv, pi-archive.csv: the oscillation source location events and PI data
                                        islanding.csv: PMU ISL3 runs 0.1 Hz off for ten seconds, then rejoins
python3 example/generate.py --together  islanding.csv: all five PMUs move 0.1 Hz together instead
                                        oscillation.csv: three minutes; the current of OSC1 swings by 2.5 % at 0.5 Hz from 10 s to 120 s
python3 example/generate.py --no-swing  oscillation.csv: the same without the swing
"""
import datetime, json, math, os, sys

HERE = os.path.dirname(os.path.abspath(__file__))
START = datetime.datetime(2026, 1, 5, 12, 0, 0)
FPS = 30


def stamp(seconds):
    return (START + datetime.timedelta(seconds=seconds)).strftime("%Y-%m-%dT%H:%M:%S.%f") + "Z"


def write(name, lines):
    with open(os.path.join(HERE, name), "w") as f:
        f.write("\n".join(lines) + "\n")


# Events from the upstream adapters that are not part of this program: an oscillation at 0.1 Hz,
# its DEF computation, and the DEF identification of its source.
OSCILLATION, COMPUTATION, IDENTIFICATION = "9a0e2c52-5c1b-4a52-9a55-2b4f1f0c0001", "9a0e2c52-5c1b-4a52-9a55-2b4f1f0c0002", "9a0e2c52-5c1b-4a52-9a55-2b4f1f0c0003"
lines = [("STA_A", "LINE_1"), ("STA_B", "LINE_2")]
oscillation = {"Name": "Oscillation EVENTS:ALARM", "Frequency": 0.1, "AlarmTime": stamp(0), "DeviceLabel": "Station A", "PhasorLabel": "Line 1", "CurrentTag": "STA_A:LINE_1"}
computation = {"OscillationID": OSCILLATION, "AlarmTime": stamp(0), "StudyIntervalStart": 0, "StudyIntervalEnd": 120, "Frequency": 0.1, "StudiedFrequency": 0.1,
               "MethodFlag": 0, "SourceType": 0, "PMUStatus": 0, "TimeStatus": 0, "TrippingStatus": 0, "CDEF_Normalizer": 1e6,
               "LineNames": [{"Substation": s, "Line": l} for s, l in lines],
               "PMagDesc": [{"Substation": "STA_A", "Line": "LINE_1", "Magnitude": 40.0}], "QMagDesc": [{"Substation": "STA_B", "Line": "LINE_2", "Magnitude": 25.0}],
               "SpectraPeaks": {"Frequency_Hz": [0.1, 0.3], "Energy_pu": [1.0, 0.1]},
               "CDEF_DECurve": [0.8, -0.2], "CDEF_DECurvePF": [0.5, -0.1], "CDEF_DECurveQV": [0.1, 0.0], "CDEF_DECurveQF": [0.1, -0.1], "CDEF_DECurvePV": [0.1, 0.0]}
identification = {"ComputationID": COMPUTATION, "AlarmTime": stamp(0), "Frequency": 0.1,
                  "Rank_CDEF": {"Probability": 0.87, "Area": "AREA1", "Station": "STA_A", "Unit": "UNIT_A", "Message": "", "NumberOfSubstations": 1, "MaxRank": 0.9}}
write("events.csv", [
    f"{stamp(0)},EVENTS:ALARM,1,{OSCILLATION},oscillation,{json.dumps(oscillation)}",
    f"{stamp(300)},DEF:COMPUTATION,1,{COMPUTATION},DEFComputation,{json.dumps(computation)}",
    f"{stamp(360)},DEF:IDENTIFICATION,1,{IDENTIFICATION},DEFIdentification,{json.dumps(identification)}",
])

# The PI archive: three units at one sample a second; UNIT_A swings in MW and UNIT_B in MVAR at
# 0.1 Hz, UNIT_C runs steady below the 50 MW/MVar threshold.
units = {"UNIT_A": (lambda t: 200 + 20 * math.sin(2 * math.pi * 0.1 * t), lambda t: 40.0),
         "UNIT_B": (lambda t: 150.0, lambda t: 80 + 15 * math.sin(2 * math.pi * 0.1 * t + 1)),
         "UNIT_C": (lambda t: 30.0, lambda t: 10.0)}
write("pi-archive.csv", [f"{unit}.{quantity},{stamp(t)},{value(t):.3f}" for t in range(-120, 240)
                         for unit, (mw, mvar) in units.items() for quantity, value in (("MW", mw), ("MVAR", mvar))])

# Islanding: five PMUs with a common slow frequency swing; from 10 s to 20 s one PMU (or all) runs 0.1 Hz off.
together = "--together" in sys.argv
lines, angles = [], [10.0 * pmu for pmu in range(5)]
for frame in range(40 * FPS):
    t = frame / FPS
    for pmu in range(5):
        frequency = 60.0 + 0.005 * math.sin(2 * math.pi * t / 7.0) + (0.1 if 10 <= t < 20 and (together or pmu == 2) else 0.0)
        angles[pmu] = (angles[pmu] + (frequency - 60.0) * 360.0 / FPS + 180.0) % 360.0 - 180.0
        name = f"ISL{pmu + 1}"
        lines += [f"{stamp(t)},{name}:VPHM,{230000 + 500 * pmu}", f"{stamp(t)},{name}:VPHA,{angles[pmu]:.4f}", f"{stamp(t)},{name}:FREQ,{frequency:.5f}"]
write("islanding.csv", lines)

# Oscillation: 500 A at -30 degrees against 76.2 kV; the current magnitude swings by 2.5 % at 0.5 Hz from 10 s to 120 s.
swing = "--no-swing" not in sys.argv
lines = []
for frame in range(180 * FPS):
    t = frame / FPS
    current = 500.0 * (1.0 + (0.025 * math.sin(2 * math.pi * 0.5 * (t - 10)) if swing and 10 <= t < 120 else 0.0))
    lines += [f"{stamp(t)},OSC1:IPHM,{current:.4f}", f"{stamp(t)},OSC1:IPHA,-30", f"{stamp(t)},OSC1:VPHM,76210", f"{stamp(t)},OSC1:VPHA,0", f"{stamp(t)},OSC1:FREQ,60"]
write("oscillation.csv", lines)
