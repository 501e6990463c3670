#!/usr/bin/env python3
"""Writes the replay files of the example: python3 example/generate.py"""
import json, os

HERE = os.path.dirname(os.path.abspath(__file__))
START = "2026-01-05T12:00:00"


def write(name, lines):
    with open(os.path.join(HERE, name), "w") as f:
        f.write("\n".join(lines) + "\n")


# An oscillation event raised by a source outside the program, and cleared a minute later.
oscillation = json.dumps({"Name": "Oscillation EVENTS:ALARM", "Frequency": 0.5, "AlarmTime": START + "Z", "DeviceLabel": "Station", "PhasorLabel": "Line"})
write("events.csv", [
    f"{START}.000Z,EVENTS:ALARM,1,9a0e2c52-5c1b-4a52-9a55-2b4f1f0c0001,oscillation,{oscillation}",
    f"2026-01-05T12:01:00.000Z,EVENTS:ALARM,0,9a0e2c52-5c1b-4a52-9a55-2b4f1f0c0001,oscillation,{oscillation}",
])
