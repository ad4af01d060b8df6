"""Stand-in for the application information compiler script, which can't be had here.

Reads the application XML file, checks that the image files it names (any attribute or text
ending in an image extension) exist beside it unless --ignore_image is given, and writes at -o
its own plain compiled form of the element tree: JSON holding each element's name, attributes,
text and children. A file that is not well-formed XML fails with a message and exit code 1.
"""
import argparse
import json
import os
import sys
import xml.etree.ElementTree as ET

IMAGE_EXTENSIONS = (".png", ".jpg", ".jpeg", ".gif", ".bmp")


def compile_element(element):
    return {"name": element.tag, "attributes": dict(element.attrib),
            "text": (element.text or "").strip(), "children": [compile_element(e) for e in element]}


def named_images(root):
    for element in root.iter():
        for value in list(element.attrib.values()) + [(element.text or "").strip()]:
            if value.lower().endswith(IMAGE_EXTENSIONS):
                yield value


def main():
    parser = argparse.ArgumentParser(description="Compiles an application information XML file.")
    parser.add_argument("-o", dest="output", required=True)
    parser.add_argument("--ignore_image", action="store_true")
    parser.add_argument("source")
    args = parser.parse_args()

    try:
        root = ET.parse(args.source).getroot()
    except (ET.ParseError, OSError) as error:
        print("%s: %s" % (args.source, error))
        return 1

    if not args.ignore_image:
        folder = os.path.dirname(os.path.abspath(args.source))
        missing = [name for name in named_images(root) if not os.path.isfile(os.path.join(folder, name))]
        if missing:
            print("image file not found: %s" % ", ".join(missing))
            return 1

    with open(args.output, "w", encoding="utf-8") as output:
        json.dump(compile_element(root), output, indent=1)
    return 0


if __name__ == "__main__":
    sys.exit(main())
