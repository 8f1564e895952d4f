"""Shared by the stand-in tools: the simulated iPhone kept in device.json beside this file.

No device.json means no device is connected. The stand-ins read and change it, so what one tool
does (an install) shows in what the others report.
"""
import json
import os
import sys

DEVICE_FILE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "device.json")


def load():
    """Returns the device, or None when none is connected."""
    if not os.path.exists(DEVICE_FILE):
        return None
    with open(DEVICE_FILE, encoding="utf-8") as f:
        return json.load(f)


def save(device):
    with open(DEVICE_FILE, "w", encoding="utf-8") as f:
        json.dump(device, f, indent=1)


def fail(message):
    print(message, file=sys.stderr)
    sys.exit(1)


def require(udid):
    """Returns the device when it is connected and has this UDID; otherwise fails."""
    device = load()
    if device is None:
        fail("ERROR: No device found.")
    if udid != device["udid"]:
        fail(f"ERROR: Device {udid} not found!")
    return device
