#!/usr/bin/env python3
"""Writes the replay files of the example.

python3 example/generate.py              islanding.csv: PMU ISL3 runs 0.1 Hz off for ten seconds, then rejoins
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


# An oscillation event raised by a source outside the program, and cleared a minute later.
oscillation = json.dumps({"Name": "Oscillation EVENTS:ALARM", "Frequency": 0.5, "AlarmTime": stamp(0), "DeviceLabel": "Station", "PhasorLabel": "Line"})
write("events.csv", [
    f"{stamp(0)},EVENTS:ALARM,1,9a0e2c52-5c1b-4a52-9a55-2b4f1f0c0001,oscillation,{oscillation}",
    f"{stamp(60)},EVENTS:ALARM,0,9a0e2c52-5c1b-4a52-9a55-2b4f1f0c0001,oscillation,{oscillation}",
])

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
