"""Stands in for a cloud provider, which can't be had here: nothing real is started. Its instances are records in
instances.json beside this file; starting one gives it an id, a host name and Running, stopping one makes it
Terminated. Each function returns the instances it changed, as (id, host name, status)."""
import json
import os
import uuid

FILE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "instances.json")


def _load():
    if not os.path.exists(FILE):
        return {}
    with open(FILE) as f:
        return json.load(f)


def _save(instances, changed):
    with open(FILE, "w") as f:
        json.dump(instances, f, indent=1)
    return [(i, instances[i]["HostName"], instances[i]["Status"]) for i in changed]


def StartInstances(region, count):
    instances = _load()
    started = []
    for _ in range(count):
        name = uuid.uuid4().hex[:12]
        instances["i-" + name] = {"Region": region, "HostName": "cloud-" + name, "Status": "Running"}
        started.append("i-" + name)
    return _save(instances, started)


def StopInstances(region, ids):
    instances = _load()
    stopped = [i for i in ids if i in instances]
    for i in stopped:
        instances[i]["Status"] = "Terminated"
    return _save(instances, stopped)
