#!/usr/bin/env python3
"""Writes a hand-made mail in the David archive format into DIR and moves it in whole:
<ID>.$01 ... with the attachments, then <ID>.$00 whose 208-byte records name them (IBM437 at byte 85).
Usage: david_mail.py DIR ID NAME=TEXT|NAME=@FILE ...   e.g. david_mail.py in 4711 Rechnung.pdf=@r.pdf notiz.txt=hallo
"""
import os, sys, tempfile

folder, mail_id, attachments = sys.argv[1], sys.argv[2], [a.split('=', 1) for a in sys.argv[3:]]
index = bytearray(208 * len(attachments))
stage = tempfile.mkdtemp(dir=folder)
for k, (name, content) in enumerate(attachments):
    encoded = name.encode('cp437')
    index[208 * k + 85:208 * k + 85 + len(encoded)] = encoded
    data = open(content[1:], 'rb').read() if content.startswith('@') else content.encode()
    open(os.path.join(stage, f'{mail_id}.${k + 1:02X}'), 'wb').write(data)
open(os.path.join(stage, f'{mail_id}.$00'), 'wb').write(index)
for file in sorted(os.listdir(stage), reverse=True):
    os.rename(os.path.join(stage, file), os.path.join(folder, file))
os.rmdir(stage)
