# The launcher's jobs, each checked through the built exe run as the README says,
# against the stand-in update server, in a new install folder.
import os
import pathlib
import shutil
import socket
import subprocess
import time

import pytest

ROOT = pathlib.Path(__file__).resolve().parent.parent
JAR = b"J" * 200000
OPENING = "HCD900LINE檢查程序開始，請不要關閉視窗，檢查完成會自動關閉"
CLOSING = "HCD900LINE檢查程序結束，即將關閉視窗"


def free_port():
    with socket.socket() as s:
        s.bind(("127.0.0.1", 0))
        return s.getsockname()[1]


def write(folder, files):
    for name, data in files.items():
        path = folder / name
        path.parent.mkdir(parents=True, exist_ok=True)
        path.write_bytes(data if isinstance(data, bytes) else data.encode())


@pytest.fixture
def server(tmp_path):
    folder = tmp_path / "server"
    write(folder, {"version.ini": "1.0\n", "Hcd900a.jar": JAR, "jar/commons-net-1.4.1.jar": "patch",
                   "data20/exe_version.txt": "1\n", "data20/hcd900line.mdb": "mdb", "data20/Image/a.jpg": "A"})
    ports = (free_port(), free_port())
    proc = subprocess.Popen(["/usr/bin/python3", str(ROOT / "stubs/update_server.py"), str(folder), *map(str, ports)],
                            stderr=subprocess.DEVNULL)
    for port in ports:
        for _ in range(100):
            try:
                socket.create_connection(("127.0.0.1", port)).close()
                break
            except OSError:
                time.sleep(0.1)
    yield folder, ports
    proc.kill()
    proc.wait()


def run(install, ports, files):
    """Lays out the install folder, runs the launcher there and returns what it printed."""
    install.mkdir()
    write(install, files)
    for name in ("HCD900line.exe", "HCD900line.exe.config"):
        shutil.copy(ROOT / "out" / name, install)
    config = install / "HCD900line.exe.config"
    config.write_text(config.read_text()
                      .replace("http://www.vendor-updates.example/updata/", "http://127.0.0.1:%d/" % ports[0])
                      .replace("ftp://www.vendor-updates.example/updata/", "ftp://127.0.0.1:%d/" % ports[1]))
    env = dict(os.environ, MONO_IOMAP="all", LANG="C.UTF-8", PATH="%s:%s" % (ROOT / "stubs", os.environ["PATH"]))
    done = subprocess.run(["xvfb-run", "-a", "mono", "HCD900line.exe"], cwd=install, env=env,
                          capture_output=True, encoding="utf-8", timeout=120)
    assert done.returncode == 0, done.stderr
    return done.stdout


def opened(install):
    return "java -jar %s/hcd900line.jar" % install


def test_start_and_finish_with_server_down(tmp_path):
    out = run(tmp_path / "install", (free_port(), free_port()), {})
    for line in (OPENING, "網路異常，無法檢查版本、資料庫", "JAR遺失，無法開啟HCD900LINE", CLOSING):
        assert line in out


def test_self_update_starts_updater_and_goes_no_further(tmp_path, server):
    folder, ports = server
    write(folder, {"data20/exe_version.txt": "2\n"})
    shutil.copy("/usr/lib/mono/4.5/gacutil.exe", folder / "data20/UpdateHCD900line.exe")
    install = tmp_path / "install"
    out = run(install, ports, {})
    assert (install / "UpdateHCD900line.exe").read_bytes() == (folder / "data20/UpdateHCD900line.exe").read_bytes()
    assert "gacutil" in out and OPENING not in out
    assert sorted(p.name for p in install.iterdir()) == ["HCD900line.exe", "HCD900line.exe.config", "UpdateHCD900line.exe"]


def test_jar_update_and_missing_patch(tmp_path, server):
    folder, ports = server
    write(folder, {"version.ini": "2.0\n"})
    install = tmp_path / "install"
    out = run(install, ports, {"lib/version.ini": "1.0", "lib/Language.d": "English", "hcd900line.jar": JAR[:150000]})
    assert (install / "hcd900line.jar").read_bytes() == JAR
    assert (install / "lib/version.ini").read_text().strip() == "2"
    assert (install / "lib/commons-net-1.4.1.jar").read_text() == "patch"
    assert opened(install) in out


def test_jar_repair_and_present_patch(tmp_path, server):
    folder, ports = server
    for name, files in (("broken", {"hcd900line.jar": "small"}), ("missing", {})):
        install = tmp_path / name
        out = run(install, ports, dict(files, **{"lib/version.ini": "1.0", "lib/Language.d": "English", "lib/commons-net-1.4.1.jar": "mine"}))
        assert (install / "hcd900line.jar").read_bytes() == JAR
        assert opened(install) in out
        assert (install / "lib/commons-net-1.4.1.jar").read_text() == "mine"


def test_offline_opens_only_an_intact_jar(tmp_path):
    down = (free_port(), free_port())
    out = run(tmp_path / "intact", down, {"hcd900line.jar": JAR})
    assert opened(tmp_path / "intact") in out
    out = run(tmp_path / "broken", down, {"hcd900line.jar": "small"})
    assert "JAR毀損，無法開啟HCD900LINE" in out and "java -jar" not in out


def test_chinese_new_version_fetches_database_and_missing_images(tmp_path, server):
    folder, ports = server
    write(folder, {"version.ini": "2.0\n", "data20/Image/b.jpg": "B", "data20/Image/..\\x.jpg": "X"})
    install = tmp_path / "install"
    out = run(install, ports, {"lib/version.ini": "1.0", "lib/Language.d": "中文", "lib/Image/b.jpg": "mine"})
    assert (install / "lib/hcd900line.mdb").read_text() == "mdb"
    assert (install / "lib/Image/a.jpg").read_text() == "A"
    assert (install / "lib/Image/b.jpg").read_text() == "mine"
    assert "a.jpg下載中" in out and "x.jpg下載中" not in out


def test_chinese_same_version_repairs_database_and_images(tmp_path, server):
    folder, ports = server
    big_mdb, big_jpg = b"M" * 3000001, b"I" * 3000
    install = tmp_path / "small"
    run(install, ports, {"lib/version.ini": "1.0", "lib/Language.d": "中文", "lib/hcd900line.mdb": "small",
                         "lib/Image/a.jpg": "small", "lib/Image/big.jpg": big_jpg})
    assert (install / "lib/hcd900line.mdb").read_text() == "mdb"
    assert (install / "lib/Image/a.jpg").read_text() == "A"
    assert (install / "lib/Image/big.jpg").read_bytes() == big_jpg
    install = tmp_path / "big"
    out = run(install, ports, {"lib/version.ini": "1.0", "lib/Language.d": "中文", "lib/hcd900line.mdb": big_mdb})
    assert (install / "lib/hcd900line.mdb").read_bytes() == big_mdb
    assert "圖庫資料夾遺失" in out


def test_other_language_leaves_database_and_images(tmp_path, server):
    folder, ports = server
    install = tmp_path / "install"
    run(install, ports, {"lib/version.ini": "1.0", "lib/Language.d": "English", "lib/hcd900line.mdb": "small",
                         "lib/Image/a.jpg": "small"})
    assert (install / "lib/hcd900line.mdb").read_text() == "small"
    assert (install / "lib/Image/a.jpg").read_text() == "small"


def test_failed_update_keeps_jar_and_database(tmp_path, server):
    folder, ports = server
    write(folder, {"version.ini": "2.0\n"})
    (folder / "Hcd900a.jar").unlink()
    (folder / "data20/hcd900line.mdb").unlink()
    install = tmp_path / "install"
    out = run(install, ports, {"lib/version.ini": "1.0", "lib/Language.d": "中文", "hcd900line.jar": JAR, "lib/hcd900line.mdb": "mine"})
    assert (install / "hcd900line.jar").read_bytes() == JAR and opened(install) in out
    assert (install / "lib/hcd900line.mdb").read_text() == "mine"
    assert (install / "lib/version.ini").read_text().strip() == "1.0"
