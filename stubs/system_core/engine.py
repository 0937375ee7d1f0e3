"""Stand-in for the counting engine (system_core of the real program: Python with PyTorch and
OpenCV). It does for real, on the user's files and with Pillow, what the desktop program asks of
it: info, thumbs, pyramid NAME, where and doctor. It has no network: net count is not here.

It answers with lines of JSON, each with an "event"; any other line goes to the program's journal.
The folders come from settings.json in the program folder, else the defaults beside it.
"""
import importlib
import json
import math
import os
import platform
import re
import sys

HERE = os.path.dirname(os.path.abspath(__file__))
ROOT = os.path.dirname(HERE)
# The data folder beside the program folder: the first of these that exists.
DATA_NAMES = [os.path.join("Briterel Counters Data", "Cars Counter"), "Cars Counter"]
TILE = 512
THUMB = 480
PLACE = re.compile(r"_(\d+)-(\d+)$")
POINT = re.compile(r"\(\s*([-\d.eE+]+)\s*,\s*([-\d.eE+]+)\s*\)\s*\(\s*([-\d.eE+]+)\s*,\s*([-\d.eE+]+)\s*\)")


def say(event, **fields):
    print(json.dumps(dict(event=event, **fields), ensure_ascii=False), flush=True)


def settings():
    try:
        with open(os.path.join(ROOT, "settings.json"), encoding="utf-8-sig") as f:
            return json.load(f)
    except (OSError, ValueError):
        return {}


def data_folder():
    up = os.path.dirname(ROOT)
    places = [os.path.join(up, name) for name in DATA_NAMES]
    return next((p for p in places if os.path.isdir(p)), places[0])


def made_on(work):
    """The set a work folder was made on, or None for a folder that has not said yet."""
    try:
        with open(os.path.join(work, "set.txt"), encoding="utf-8") as f:
            return f.read().strip() or None
    except OSError:
        return None


def folders():
    """The pictures folder, the work folder, the set's name and, where they do not fit, why."""
    given = settings()
    data = data_folder()
    shelf = os.path.join(data, "Pictures")
    sets = sorted(d for d in os.listdir(shelf) if os.path.isdir(os.path.join(shelf, d))) if os.path.isdir(shelf) else []
    first_work = os.path.join(data, "Work")
    if given.get("Pictures"):
        pictures = given["Pictures"]
        name = os.path.basename(os.path.normpath(pictures))
    else:
        # The set the work folder was made on, else the first by name.
        said = made_on(given.get("Work") or first_work)
        name = said if said in sets else (sets[0] if sets else "")
        pictures = os.path.join(shelf, name) if name else shelf
    if given.get("Work"):
        work = given["Work"]
    else:
        # Work belongs to the first set (the one it was made on); another set gets Work-<set>.
        said = made_on(first_work)
        owner = said if said else (sets[0] if sets else name)
        work = first_work if name == owner else os.path.join(data, "Work-" + name)
    said = made_on(work)
    problem = ""
    if said and said != name:
        problem = "Рабочая папка %s сделана на снимках %s, а выбраны снимки %s." % (work, said, name)
    return pictures, work, name, problem


def listing(pictures):
    """Each .jpg of the folder whose name ends in _<column>-<row>, by name."""
    if not os.path.isdir(pictures):
        return []
    found = []
    for entry in sorted(os.listdir(pictures)):
        stem, ext = os.path.splitext(entry)
        place = PLACE.search(stem)
        if ext.lower() in (".jpg", ".jpeg") and place:
            found.append((stem, os.path.join(pictures, entry), int(place.group(1)), int(place.group(2))))
    return found


def image(path):
    from PIL import Image
    Image.MAX_IMAGE_PIXELS = None
    return Image.open(path)


def ground(path):
    """Metres in a pixel from the control points of the MapInfo .tab beside the picture; 0 without two."""
    tab = os.path.splitext(path)[0] + ".tab"
    try:
        with open(tab, encoding="latin-1") as f:
            points = [tuple(float(v) for v in m.groups()) for m in POINT.finditer(f.read())]
    except OSError:
        return 0
    best = 0, 0
    for i, a in enumerate(points):
        for b in points[i + 1:]:
            pixels = math.hypot(a[2] - b[2], a[3] - b[3])
            if pixels > best[1]:
                best = math.hypot(a[0] - b[0], a[1] - b[1]), pixels
    return best[0] / best[1] if best[1] else 0


def patches(folder):
    """A file a patch, <x>_<y>.txt by its corner; a mark a line: x y kind."""
    found = []
    for entry in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
        corner = re.fullmatch(r"(-?\d+)_(-?\d+)\.txt", entry)
        if not corner:
            continue
        marks = []
        with open(os.path.join(folder, entry), encoding="utf-8") as f:
            for line in f:
                words = line.split()
                if len(words) >= 3:
                    marks.append(dict(x=float(words[0]), y=float(words[1]), kind=words[2]))
        found.append(dict(x=int(corner.group(1)), y=int(corner.group(2)), marks=marks))
    return found


def run(folder):
    """A run: run.json with its network and lowest recorded certainty; <picture>.txt of answers x y certainty."""
    try:
        with open(os.path.join(folder, "run.json"), encoding="utf-8") as f:
            about = json.load(f)
    except (OSError, ValueError):
        about = {}
    answers = {}
    for entry in sorted(os.listdir(folder)):
        stem, ext = os.path.splitext(entry)
        if ext == ".txt":
            with open(os.path.join(folder, entry), encoding="utf-8") as f:
                answers[stem] = [[float(v) for v in line.split()[:3]] for line in f if len(line.split()) >= 3]
    return dict(name=os.path.basename(folder), net=about.get("net", ""), least=about.get("least", 0.1), pictures=answers)


def info():
    pictures, work, name, problem = folders()
    if name and not problem:
        # The work folder remembers the set it was first used with.
        os.makedirs(work, exist_ok=True)
        if made_on(work) is None:
            with open(os.path.join(work, "set.txt"), "w", encoding="utf-8") as f:
                f.write(name + "\n")
    labels = os.path.join(work, "labels")
    found = []
    for stem, path, column, row in listing(pictures):
        with image(path) as im:
            width, height = im.size
        thumb = os.path.join(work, "thumbs", stem + ".jpg")
        tiles = os.path.join(work, "tiles", stem)
        found.append(dict(name=stem, file=path, column=column, row=row, width=width, height=height,
                          megabytes=os.path.getsize(path) / 1048576, ground_per_pixel=ground(path),
                          thumb=thumb if os.path.isfile(thumb) else "",
                          pyramid=tiles if os.path.isfile(os.path.join(tiles, "done")) else "",
                          patches=patches(os.path.join(labels, stem))))
    nets_dir = os.path.join(work, "nets")
    nets = sorted(os.listdir(nets_dir)) if os.path.isdir(nets_dir) else []
    runs_dir = os.path.join(work, "runs")
    runs = [run(os.path.join(runs_dir, r)) for r in sorted(os.listdir(runs_dir))
            if os.path.isdir(os.path.join(runs_dir, r))] if os.path.isdir(runs_dir) else []
    say("info", pictures_folder=pictures, work=work, labels=labels, problem=problem, nets=nets, pictures=found, runs=runs)


def thumbs():
    pictures, work, _, _ = folders()
    todo = [(stem, path) for stem, path, _, _ in listing(pictures)
            if not os.path.isfile(os.path.join(work, "thumbs", stem + ".jpg"))]
    os.makedirs(os.path.join(work, "thumbs"), exist_ok=True)
    for i, (stem, path) in enumerate(todo):
        say("progress", picture=stem, share=i / len(todo))
        with image(path) as im:
            im.draft("RGB", (THUMB, THUMB))
            im = im.convert("RGB")
            im.thumbnail((THUMB, THUMB))
            im.save(os.path.join(work, "thumbs", stem + ".jpg"), quality=85)
    print("Миниатюр сделано: %d" % len(todo))


def pyramid(name):
    """The tiles ПРОСМОТР reads: <x>_<y>.jpg of TILE pixels at full size, and done when all are there."""
    pictures, work, _, _ = folders()
    path = next((p for stem, p, _, _ in listing(pictures) if stem == name), None)
    if path is None:
        print("Нет изображения %s" % name, file=sys.stderr)
        return 1
    tiles = os.path.join(work, "tiles", name)
    os.makedirs(tiles, exist_ok=True)
    with image(path) as im:
        im = im.convert("RGB")
        columns, rows = math.ceil(im.width / TILE), math.ceil(im.height / TILE)
        for y in range(rows):
            say("progress", share=y / rows)
            for x in range(columns):
                box = (x * TILE, y * TILE, min(im.width, (x + 1) * TILE), min(im.height, (y + 1) * TILE))
                im.crop(box).save(os.path.join(tiles, "%d_%d.jpg" % (x, y)), quality=90)
    open(os.path.join(tiles, "done"), "w").close()
    return 0


def where():
    pictures, work, name, problem = folders()
    print("Программа: " + ROOT)
    print("Снимки: %s (%d изображений)" % (pictures, len(listing(pictures))))
    print("Набор: " + (name or "нет"))
    print("Рабочая папка: " + work)
    if problem:
        print(problem)
    print("Python: %s %s" % (sys.executable, platform.python_version()))
    doctor()


def version(module):
    try:
        return getattr(importlib.import_module(module), "__version__", "") or ""
    except Exception:
        return ""


def doctor():
    found = dict(python=platform.python_version(), torch=version("torch"), numpy=version("numpy"),
                 opencv=version("cv2"), pillow=version("PIL"), openpyxl=version("openpyxl"), device="cpu")
    if found["torch"]:
        import torch
        if torch.cuda.is_available():
            found.update(device="cuda", card=torch.cuda.get_device_name(0))
    nets = os.path.join(HERE, "nets")
    files = sorted(os.listdir(nets)) if os.path.isdir(nets) else []
    if files:
        found.update(net=os.path.splitext(files[0])[0], net_file=os.path.join(nets, files[0]))
    say("doctor", **{k: v for k, v in found.items() if v})


def main(args):
    if args[:1] == ["info"]:
        info()
    elif args[:1] == ["thumbs"]:
        thumbs()
    elif args[:1] == ["pyramid"] and len(args) == 2:
        return pyramid(args[1])
    elif args[:1] == ["where"]:
        where()
    elif args[:1] == ["doctor"]:
        doctor()
    else:
        print("Команды: info, thumbs, pyramid ИМЯ, where, doctor", file=sys.stderr)
        return 2
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
