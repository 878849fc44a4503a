# Общее для заглушек Windows-программ (powershell.exe, sc.exe, amneziawg.exe): их состояние
# лежит в одной папке (VELRAREL_STUB_STATE, по умолчанию во временной), адаптер — пара veth.
import json
import os
import subprocess
import tempfile

STATE = os.environ.get("VELRAREL_STUB_STATE") or os.path.join(tempfile.gettempdir(), "velrarel-stubs")


def load(name, default):
    try:
        with open(os.path.join(STATE, name), encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return default


def save(name, value):
    os.makedirs(STATE, exist_ok=True)
    with open(os.path.join(STATE, name), "w", encoding="utf-8") as f:
        json.dump(value, f, ensure_ascii=False)


def adapter_up(name):
    """Поднимает адаптер NAME: пара veth (NAME и NAMEp), обе стороны Up; нужен root и iproute2."""
    if not os.path.exists(f"/sys/class/net/{name}"):
        subprocess.run(["ip", "link", "add", name, "type", "veth", "peer", "name", name + "p"], check=True)
    subprocess.run(["ip", "link", "set", name + "p", "up"], check=True)
    subprocess.run(["ip", "link", "set", name, "up"], check=True)


def adapter_down(name):
    if os.path.exists(f"/sys/class/net/{name}"):
        subprocess.run(["ip", "link", "del", name], check=True)
