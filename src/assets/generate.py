#!/usr/bin/env python3
# Writes the placeholder assets beside this file: motions/ (em10_<role>.fcv + .seq), models/ (.r4m + .json),
# textures/ (blank PNGs) and audio/ (short silent PCM WAVs), in the formats read by FcvClip, MotionSequence,
# Assets.ReadModel, ImageConversion.LoadImage and WaveData.Read. Every name is one the plug-in's code asks for.
import math, os, struct, zlib
D = os.path.dirname(os.path.abspath(__file__))
def put(path, data):
    path = os.path.join(D, path); os.makedirs(os.path.dirname(path), exist_ok=True)
    open(path, 'wb' if isinstance(data, bytes) else 'w').write(data)
P = lambda f, *v: struct.pack('<' + f, *v)

# Motions. A clip is one root track (kind 1; x, y, z in mm, +z forward) and, for turns, a kind 0x40 heading
# track (y in radians). Its sequence has one entry per frame (frame i at i*64) with flags and sounds.
# bones adds (kind, bone, axes) tracks: kind 2 a rotation (x, y, z in radians), kind 4 a position (mm from the parent);
# an axis (like a root axis) is a value or a list of (frame, value) points, linear between them.
lin = lambda pts: [(f, v, v - pts[i - 1][1] if i else 0, pts[i + 1][1] - v if i + 1 < len(pts) else 0) for i, (f, v) in enumerate(pts)]
def fcv(frames, root, arc, turn, bones=()):
    last = frames - 1
    def axis(d, peak=0):  # linear from 0 to d (tangents d), or an eased rise to peak and back
        if isinstance(d, list): return lin(d)
        return [(0, 0, d, d), (last, d, d, d)] if not peak else [(0, 0, 0, 0), (last // 2, peak, 0, 0), (last, 0, 0, 0)]
    tracks = [(1, [axis(root[0]), axis(root[1], arc), axis(root[2])])] + ([(0x40, [axis(0), axis(turn), axis(0)])] if turn else [])
    tracks += [(k | b << 16, [axis(a) if isinstance(a, list) else [(0, a, 0, 0)] for a in axes]) for k, b, axes in bones]
    n = len(tracks); start = (3 + 3 * n + 3) & ~3
    head = (P('HB', last, n) + b''.join(P('H', k & 0xffff) for k, _ in tracks) + bytes(k >> 16 for k, _ in tracks)).ljust(start, b'\0') + P('I', 0)
    body, offsets = b'', []
    for _, axes in tracks:
        offsets.append(start + 4 + 4 * n + len(body))
        for keys in axes: body += P('H', len(keys)) + b''.join(P('H', k[0]) for k in keys) + b''.join(P('3f', *k[1:]) for k in keys)
    return head + b''.join(P('I', o) for o in offsets) + body
def clip(name, frames=30, root=(0, 0, 0), flags=(), sounds=(), arc=0, turn=0, bones=()):
    f, s = [0] * frames, [0] * frames
    for mask, a, b in flags:
        for i in range(a, b + 1): f[i] |= mask
    for i, v in sounds: s[i] = v
    put(f'motions/em10_{name}.fcv', fcv(frames, root, arc, turn, bones))
    put(f'motions/em10_{name}.seq', P('HH', frames, 0) + b''.join(P('HBB', i * 64, s[i], f[i]) for i in range(frames)))
STRIDE = lambda last: ((2, 18, ([(0, -.4), (last // 2, .4), (last, -.4)], 0, 0)),)                         # the right thigh swings
WALK, RUN = dict(frames=45, root=(0, 0, 1500), sounds=((11, 1), (33, 2)), bones=STRIDE(44)), dict(frames=24, root=(0, 0, 2400), sounds=((6, 3), (18, 4)), bones=STRIDE(23))
ARM = lambda x, y, z: dict(bones=((2, 7, (x, y, z)),))   # bow and rocket fire along -z and -x of the weapon; hatchet, scythe reach -z
BOW, ROCKET, HATCHET, SCYTHE = ARM(-1.1526, 1.5708, -1.5708), ARM(.4636, 1.5708, -.4636), ARM(0, 1.0402, .1047), ARM(0, .7352, .3142)
HIT = dict(frames=40, flags=((8, 8, 16), (32, 16, 16), (1, 18, 22)), root=(0, 0, 300))   # aim, swish, contact
CATCH = dict(frames=40, flags=((8, 0, 12), (2, 16, 22)))                                  # home, catch
for n in 'walk walk_alt guard_walk saw_chase plaga_biter_walk'.split(): clip(n, **WALK)
for n in 'run'.split() + [f'saw_run_{i}' for i in range(5)]: clip(n, **RUN)
for n in 'walk walk_alt hoe_walk raised_walk'.split():
    for i in range(5): clip(f'{n}_{i}', **WALK)
for n in 'run hoe_run raised_run'.split():
    for i in range(5): clip(f'{n}_{i}', **RUN)
for n in 'idle hold rear_hold player_held player_rear_hold player_rear_escape flash_stagger saw_idle hoe_idle raised_idle guard guard_side saw_fatal garrador_stuck'.split(): clip(n, 60)
for n in 'turn flash_recover flash_recover_alt down_hit_front down_hit_back ladder_player_mount ladder_player_top ladder_land ashley_village_exit'.split(): clip(n)
for n in 'head_stagger head_stagger_alt head_stagger_side threat leg_collapse knee_fall death plaga_spider_die plaga_spider_die_big'.split(): clip(n, 45)
for n in 'flinch flinch_alt saw_flinch'.split(): clip(n, flags=((4, 22, 22),), root=(0, 0, -150))   # early end at flag 4
for n in 'leg_flinch leg_pain disarm'.split(): clip(n, 36, flags=((4, 26, 26),))
for n in 'hoe_level hoe_low hoe_middle axe_swing'.split(): clip(n, **HIT)
for n in 'get_up get_up_front'.split(): clip(n, 50, flags=((128, 0, 20),))                     # still prone
for n, z in (('knockdown', -600), ('knockdown_forward', 600), ('run_trip', 800), ('grab_escape', -400), ('death_front', 300), ('death_back', -300)): clip(n, 40, root=(0, 0, z))
clip('back_flinch', flags=((4, 22, 22),), root=(0, 0, 150)); clip('run_stumble', root=(0, 0, 500)); clip('dodge', root=(900, 0, 0))
clip('alert', 40, flags=((32, 12, 12),)); clip('leg_stagger', 45, flags=((2, 12, 12),))       # alert call; kneeling
clip('grab', flags=((8, 0, 12), (2, 14, 18)), root=(0, 0, 300)); clip('dash_grab', 45, flags=((8, 0, 15), (2, 20, 24)), root=(0, 0, 1500))
clip('axe_throw', 40, flags=((1, 20, 20),), root=(0, 0, 100), **HATCHET); clip('weapon_pickup', 40, flags=((4, 18, 18),)); clip('ignite', 40, flags=((1, 20, 20),))
clip('torch_breath', 50, flags=((2, 10, 10), (32, 10, 10), (1, 12, 36)))                       # flame start, fire sound, breath
clip('rear_escape', 60, root=(0, 0, 300)); clip('neck_throwoff', 50); clip('player_escape', 50)
clip('ladder_player', root=(0, 600, 0)); clip('ladder_fall', 24, flags=((4, 12, 23),), root=(0, -1200, -300))
clip('saw_start', 45, flags=((4, 20, 20),)); clip('saw_swing', 60, flags=((1, 42, 48),), root=(0, 0, 1500)); clip('saw_critical', 40, flags=((1, 15, 20),), root=(0, 0, 800))
for n, f in (('saw_hold', 90), ('saw_escape', 40), ('saw_release', 40), ('ashley_village_lift', 40), ('plaga_body_attack', 75)): clip(n, f)
clip('ashley_village_carry', 40, root=(0, 0, 1200))
for n in ('saw_player_hold', 90), ('saw_player_escape', 40), ('saw_player_fatal', 60): clip(*n)
for p in 'zealot', 'soldier':  # faction natives: roles are 3-digit hex clip numbers
    for r in '080 170 178 1a5 148 13d 16e'.split(): clip(f'{p}_native_{r}', 36, flags=((8, 0, 10), (32, 14, 14), (1, 16, 20)), root=(0, 0, 300), **(SCYTHE if r in ('148', '13d') else {}))
    clip(f'{p}_native_13d_throw', 36, flags=((32, 14, 14), (1, 16, 16)), **SCYTHE); clip(f'{p}_native_12f', 15, flags=((1, 3, 3),), **BOW)
    clip(f'{p}_native_131', 40, flags=((1, 20, 20),)); clip(f'{p}_native_18a', flags=((1, 10, 10),))
    for r in '12c 139 181 184'.split(): clip(f'{p}_native_{r}', 20, **(ROCKET if r == '184' else {}))
    for r in '12e 183 005 186 187 188 189 133 134 136 137'.split(): clip(f'{p}_native_{r}', **{'12': BOW, '13': BOW, '18': ROCKET}.get(r[:2], {}))
    for r in '165 13a 17c 0d7'.split(): clip(f'{p}_native_{r}', 60)
    for r in '166 13b 17d 126'.split() + ['0ce'] * (p == 'zealot'): clip(f'{p}_native_{r}', **WALK)
    for r in '168 140 0de'.split() + ['0d4'] * (p == 'zealot'): clip(f'{p}_native_{r}', **RUN)
    for r in '17a 1a7'.split(): clip(f'{p}_native_{r}', 45, root=(0, 0, -500))
for n, f in (('plaga_spider_floor_idle', 60), ('plaga_spider_turn', 20), ('plaga_spider_land', 20), ('plaga_spider_hold', 90), ('plaga_spider_flinch', 20),
             ('plaga_spider_burn', 60), ('plaga_spider_appear', 30), ('plaga_spider_idle', 60), ('plaga_spider_rear', 60), ('plaga_spider_duck', 60),
             ('plaga_spider_hurt', 20), ('plaga_spider_hurt_alt', 20), ('plaga_spider_attached_die', 40), ('plaga_tendril', 60),
             ('plaga_spider_tendril', 60), ('plaga_spider_player_hold', 90)): clip(n, f)
clip('plaga_spider_poison', bones=((4, 2, (0, 20, [(0, 70), (12, 70), (18, 800), (24, 70)])),))          # the mouth leans out to spit at 0.6 s
clip('plaga_spider_walk', root=(0, 0, 600)); clip('plaga_spider_run', 20, root=(0, 0, 1200)); clip('plaga_spider_blown', root=(0, 0, -600))
clip('plaga_spider_leap', flags=((1, 10, 16),), root=(0, 0, 1500), arc=300); clip('plaga_spider_bite', flags=((1, 12, 12),))
for i, f in zip((0, 1, 2, 3, 4, 7, 8, 9, 10), (60, 60, 60, 60, 60, 30, 30, 24, 40)): clip(f'plaga_blade_{i}', f)  # 9 raises (flag at 20), 10 lowers (36)
for i in range(11): clip(f'plaga_biter_{i}', 60 if i < 2 else 10 if i == 9 else 75 if 3 <= i <= 6 else 30)  # 3-6 attacks outlast the hold
for n, f in (('idle', 60), ('threat', 45), ('turn', 20), ('turn_alt', 20), ('catch', 20), ('hold', 60), ('release', 30), ('fatal', 60), ('flinch', 20),
             ('flinch_alt', 20), ('blown_alt', 30), ('blown_side', 30), ('getup', 30), ('getup_alt', 30), ('lash_catch', 45), ('parasite_idle', 40),
             ('lash_hold', 45), ('lash_hold_alt', 45), ('lash_idle', 30), ('lash_attack', 20), ('player_catch', 20), ('player_hold', 60),
             ('player_release', 67), ('player_fatal', 60), ('player_lash', 60)): clip('colmillos_' + n, f)
for n in [f'run_{i}' for i in range(5)] + ['escape']: clip('colmillos_' + n, 20, root=(0, 0, 1800), sounds=((5, 3), (15, 3)))
clip('colmillos_sidestep', 15, root=(1000, 0, 0)); clip('colmillos_blown', root=(0, 0, -800)); clip('colmillos_grow', 60, flags=((1, 30, 30),))
clip('colmillos_pounce', flags=((1, 10, 16),), root=(0, 0, [(0, 0), (10, 810), (16, 3390), (29, 4490)])); clip('colmillos_jump', flags=((1, 12, 18),), sounds=((25, 17),), arc=700)
clip('colmillos_lash', 45, flags=((128, 8, 44), (64, 14, 14), (1, 18, 24)))                    # whip out, lash start, contact
for n, f in (('idle', 60), ('recover', 40), ('ready', 30), ('fatal', 135), ('weak', 40), ('hurt_front', 30), ('hurt', 30), ('death', 60),
             ('core_idle', 60), ('core_hurt', 30), ('player_fatal', 135)): clip('garrador_' + n, f)
clip('garrador_walk', 45, root=(0, 0, 1200)); clip('garrador_charge', root=(0, 0, 3000)); clip('garrador_player_claw_hit', 40, root=(0, 0, -500))
clip('garrador_swipe', 36, flags=((1, 14, 16),)); clip('garrador_overhead', 45, flags=((1, 20, 22), (2, 22, 24), (4, 26, 26)))  # hit, wall, stuck
clip('garrador_pull_turn', 40, flags=((1, 30, 30),), turn=math.pi)
clip('garrador_walk_attack', 40, flags=((32, 5, 5), (1, 10, 12), (4, 15, 15), (32, 20, 20), (2, 25, 27), (4, 30, 30)), root=(0, 0, 1200))
R = lambda n, *a, **k: clip('regenerator_' + n, *a, **k)
for n in '026 062 076 06e 06c 054 052 072 070 089 056 069 03e 07a 07d 0a0'.split(): R(n, 60)
for n in '02b 074 010 083'.split(): R(n)
for n in '03c 067 060 093 042 07c 079 07e 08f'.split(): R(n, 40)
for n in '06a 09d 09f'.split(): R(n, 45)
R('09e', 60)
for n in '03b 066 078 07b'.split(): R(n, 90)
for n in '048 049 04a 04b 04c 04e 050 058 059 05b 05c 05e'.split(): R(n, 40, root=(0, 0, -300))
R('027', 45, root=(0, 0, 900)); R('029', root=(0, 0, 1500)); R('0a1', 45, root=(0, 0, 600)); R('07f', 40, root=(0, 0, -500))
R('031', 45, flags=((1, 0, 20),)); R('064', 36, flags=((2, 12, 20),), root=(0, 0, 2000))
for n in '044 046'.split(): R(n, 45, flags=((1, 18, 24),), root=(0, 0, 300))
for n in '035 037 040'.split(): R(n, **CATCH)
R('039', 45, flags=((8, 0, 14), (2, 18, 24)), bones=((4, 10, ([(0, -10), (16, 270), (34, 270), (44, -10)], -30, [(0, 100), (16, 700), (18, 960), (24, 3170), (34, 100)])),)); R('0a3', 45, flags=((1, 10, 25),)); R('0a5', 45, flags=((1, 10, 25),))
A = lambda n, *a, **k: clip('armadura_' + n, *a, **k)
for n in '010 02a 04d 04e 052'.split(): A(n, 60)
for n in '011 02b'.split(): A(n, 45, root=(0, 0, 900))
for n in '013 02d'.split(): A(n, root=(0, 0, 1500))
for n in '01b 035 04f 053 050 060 063'.split(): A(n, 20 if n in ('04f', '053') else 30)
for n in '01d 037'.split(): A(n, 40, flags=((1, 18, 22),), root=(0, 0, 200))
for n in '01f 039'.split(): A(n, 40, flags=((1, 16, 20),), root=(0, 0, 500))
for n in '027 041 021 023 025 03b 03d 03f'.split(): A(n, 75 if n in ('025', '03f') else 40, flags=((1, 15, 15),))  # armour breaks at flag 1; heavy 025, 03f outlast 2 s
for n in '051 04a'.split(): A(n, 45)
# The core strikes (054, alternate 055): bone 16, and the core tip after it, drops from the rest pose (20 up, 60 ahead of
# bone 15; track z is forward) to chest height and sweeps out through the strike window (ArmaduraCore.Delay, Window) to reach 3 m ahead.
for n, d, w in ('054', 34, 8), ('055', 28, 6):
    A(n, 50, bones=((4, 16, (0, [(0, 20), (d - 10, 20), (d, -910), (d + w, -910), (49, 20)], [(0, 60), (d - 10, 60), (d, -460), (d + w, 720), (49, 60)])),))
A('061', 40, root=(0, 0, -500))

# Models: bones (id, parent, rest offset from the parent) and triangles, each vertex skinned fully to one bone id.
# Models face -z with y up (the plug-in turns them round); the humanoid's right side is -x.
def r4m(bones, tris):
    world = {i: p for i, _, p in bones}; par = {i: q for i, q, _ in bones}
    local = lambda i: [a - (world[par[i]][k] if par[i] in world else 0) for k, a in enumerate(world[i])]
    verts = [v for t in tris for v in t]
    out = b'R4M1' + P('iii', len(verts), len(bones), 1) + b''.join(P('ii3f', i, par[i], *local(i)) for i, _, _ in bones)
    out += b''.join(P('8f3i3f', *p, 0, 0, -1, 0, 0, b, b, b, 1, 0, 0) for p, b in verts)
    return out + P('ii', 0, len(verts)) + b''.join(P('i', i) for i in range(len(verts)))
def model(name, bones, tris):
    put(f'models/{name}.r4m', r4m(bones, tris)); put(f'models/{name}.json', '{"textures":["blank"]}')
def tri(bone, c, w=.05, h=.1):  # a small upright triangle centred on c
    x, y, z = c; return [((x - w, y - h / 2, z), bone), ((x + w, y - h / 2, z), bone), ((x, y + h / 2, z), bone)]
def mirror(bones, pairs):  # left side from the right: pairs maps right ids to left ids
    m = lambda i: pairs.get(i, i)
    return bones + [(m(i), m(q), (-p[0], p[1], p[2])) for i, q, p in bones if i in pairs]
RIGHT = [(5, 3, (-.08, 1.45, 0)), (6, 5, (-.15, 1.45, 0)), (7, 5, (-.2, 1.42, 0)), (8, 7, (-.25, 1.15, -.1)), (9, 8, (-.27, 1.08, -.22)),
         (10, 9, (-.28, 1.05, -.32)), (18, 17, (-.1, .92, 0)), (19, 18, (-.1, .5, 0)), (20, 19, (-.1, .08, 0)), (21, 20, (-.1, .02, -.12)), (26, 10, (-.28, 1, -.4))]
HUMAN = sorted(mirror([(0, -1, (0, 1, 0)), (1, 0, (0, 1.15, 0)), (2, 1, (0, 1.3, 0)), (3, 2, (0, 1.5, 0)), (4, 3, (0, 1.62, 0)), (17, 0, (0, .95, 0))] + RIGHT,
                      {**{i: i + 6 for i in range(5, 11)}, **{i: i + 4 for i in range(18, 22)}, 26: 27}))
W = dict((i, p) for i, _, p in HUMAN)
BODY = tri(2, (0, 1.22, 0), .22, .55) + tri(19, (0, .47, 0), .2, .94)                  # torso, legs
HEAD = tri(4, (0, 1.65, 0), .1, .3)
def fan(ids, parent, at):  # extra bones hung on one parent
    return [(i, parent, (at[0] + .02 * (i % 5) - .04, at[1] + .02 * (i % 7), at[2])) for i in ids]
def chain(n, step, base=(0, 0, 0)):
    return [(i, i - 1, tuple(b + s * i for b, s in zip(base, step))) for i in range(n)]
one = lambda b: [(b, -1, W[b])]
for n in 'ganado ganado_young ganado_alt ganado_woman_apron ganado_woman_skirt salvador bella_apron bella_skirt'.split() + \
         [f'zealot_{t}' for t in (7, 8, 9)] + [f'soldier_{t}' for t in (*range(14, 22), 24)]:
    model(n, HUMAN, [BODY[:3], BODY[3:]])
    if not n.startswith(('salvador', 'bella')): model(n + '_head', one(4), [HEAD]); model(n + '_stump', one(3), [tri(3, W[3])])
for n in 'salvador_head salvador_sack bella_sack zealot_helmet zealot_hood soldier_helmet'.split(): model(n, one(4), [HEAD])
for n in 'right_hand right_hand_grip right_hand_saw right_hand_point right_hand_rocket left_hand left_hand_point left_hand_grip left_hand_scythe'.split():
    b = 10 if n.startswith('right') else 16; model('ganado_' + n, one(b), [tri(b, W[b])])
REGEN = HUMAN + fan(range(28, 45), 2, (0, 1.25, .08)) + [(45, 2, (0, 1.35, .1))]
IRON = REGEN + [(46 + k, 2, (.2 * math.cos(k * math.pi / 7), 1.2 + .1 * (k % 3), .2 * math.sin(k * math.pi / 7))) for k in range(14)]
for n, bones in ('regenerator', REGEN), ('iron_maiden', IRON):
    model(n, bones, [BODY[:3], BODY[3:], HEAD])
    for limb, b in enumerate((1, 4, 8, 14, 19, 23, 2)):  # part limb_0 is the whole limb, limb_1 its stump
        for intact in 0, 1: model(f'{n}_part_{limb}_{intact}', one(b), [tri(b, W[b], .06 / (intact + 1), .12 / (intact + 1))])
model('armadura', HUMAN, [BODY[:3], BODY[3:], HEAD]); model('armadura_chainmail', one(2), [tri(2, W[2], .2, .4)])
for n in 'axe', 'sword': model('armadura_' + n, one(26), [tri(26, W[26])])
model('garrador', HUMAN + fan(range(28, 34), 2, (0, 1.25, .08)) + [(34, 10, (-.3, 1, -.45)), (35, 16, (.3, 1, -.45)), (36, 2, (0, 1.35, .15))], [BODY[:3], BODY[3:], HEAD])
DOG = sorted(mirror([(0, -1, (0, .55, .35)), (1, 0, (0, .6, 0)), (2, 1, (0, .6, -.3)), (3, 2, (0, .65, -.42)), (4, 3, (0, .7, -.5)), (5, 4, (0, .72, -.58)),
                     (6, 5, (0, .72, -.68)), (7, 6, (-.06, .66, -.78)), (9, 2, (-.12, .5, -.3)), (10, 9, (-.12, .3, -.3)), (11, 10, (-.12, .08, -.3)),
                     (12, 11, (-.12, 0, -.36)), (17, 0, (0, .6, .45)), (18, 0, (-.12, .5, .35)), (19, 18, (-.12, .3, .38)), (20, 19, (-.12, .08, .35)),
                     (21, 20, (-.12, 0, .3))], {7: 8, **{i: i + 4 for i in (*range(9, 13), *range(18, 22))}})
           + [(26 + k, 25 + k if k else 17, (0, .6, .53 + .08 * k)) for k in range(5)] + [(31 + k, 1, (0, .68, .15 - .1 * k)) for k in range(4)]
           + [(35 + k, 1, (0, .66, .25 - .1 * k)) for k in range(5)])
model('colmillos', DOG, [tri(1, (0, .55, 0), .15, .3), tri(10, (0, .3, -.3), .05, .6), tri(6, (0, .72, -.68), .08, .15)])
for n, b, w in (('plaga_blade', chain(22, (0, .02, -.055)) + fan(range(22, 26), 0, (0, .03, 0)), 18), ('plaga_biter', chain(11, (0, .03, -.05)), 9),
                ('plaga_spider', chain(3, (0, .02, -.07)) + fan(range(3, 36), 0, (0, .05, 0)), 1), ('armadura_parasite', chain(22, (0, .02, -.06)) + fan(range(22, 26), 0, (0, .03, 0)), 18)):
    model(n, b, [tri(w, (0, .15, -.3), .15, .3)])  # blade 16-21 and core 16-21 reach forward; biter mouth 9, spider mouth 2
for n in 'plaga_tendril plaga_spider_tendril regenerator_tendril armadura_tendril colmillos_lash colmillos_parasite regenerator_weak garrador_core'.split():
    model(n, chain(6, (0, 0, -.08)), [tri(2, (0, 0, -.2), .04, .2)])
WEAPON = [((0, -.05, 0), 0), ((0, .05, 0), 0), ((0, 0, -.6), 0)]
for n in 'hatchet hoe sickle bucket torch dynamite rocket_projectile'.split(): model('ganado_' + n, [(0, -1, (0, 0, 0))], [WEAPON])
for n in 'ganado_chainsaw', 'ganado_chainsaw_bella': model(n, chain(2, (0, 0, -.3)), [WEAPON])           # bone 1 is the blade
for p in 'zealot', 'soldier':
    for n in 'hammer scythe crossbow stun_rod hatchet torch dynamite bolt'.split(): model(f'{p}_{n}', [(0, -1, (0, 0, 0))], [WEAPON])
    model(f'{p}_rocket', chain(3, (0, 0, -.3)), [WEAPON]); model(f'{p}_flail', chain(11, (0, -.06, 0)), [WEAPON])  # bone 2 the round; 1-10 the chain
    planks = [(k, 0, (.2 * ((k - 1) % 3 - 1), .2 * ((k - 1) // 3 - 1), 0)) for k in range(1, 10)]            # planks 1-9 over frame 0
    model(f'{p}_shield', [(0, -1, (0, 0, 0))] + planks, [tri(k, c, .08, .16) for k, _, c in [(0, 0, (0, 0, .02))] + planks])

# Textures: one blank 4x4 RGBA PNG per path the code reads. Audio: 0.1 s of 8-bit 8 kHz mono silence.
png = lambda tag, data: struct.pack('>I', len(data)) + tag + data + struct.pack('>I', zlib.crc32(tag + data))
for n in 'blank', '00000025/0025':
    put(f'textures/{n}.png', b'\x89PNG\r\n\x1a\n' + png(b'IHDR', struct.pack('>IIBBBBB', 4, 4, 8, 6, 0, 0, 0))
        + png(b'IDAT', zlib.compress((b'\0' + b'\xff' * 16) * 4)) + png(b'IEND', b''))
silence = b'RIFF' + P('I', 36 + 800) + b'WAVEfmt ' + P('IHHIIHH', 16, 1, 1, 8000, 8000, 1, 8) + b'data' + P('I', 800) + b'\x80' * 800
sounds = [f'{v}_{r}' for v in 'male alt female salvador zealot0 zealot2 zealot3 soldier0 soldier2 soldier3'.split()
          for r in 'attack hurt_head hurt_leg hurt swing death alert breath'.split()]
sounds += ['shared_' + n for n in 'swish ignite torch_start torch_fire step_a step_b step_run_left step_run'.split()]
sounds += [f'{p}_{n}' for p in ('zealot', 'soldier') for n in 'rod_attack swish rocket crossbow shield_break shield_plank'.split()]
sounds += [f'{s}_{n}' for s in ('saw', 'saw_bella') for n in 'swing roar release start idle cut rev_far rev_close'.split()]
sounds += [f'plaga_{b}_{n}' for b in ('em10', 'em11') for n in 'emerge hurt die attack swing snap tail ambient raised'.split()]
sounds += ['plaga_em25_' + n for n in 'catch hurt die spit bite breath attached_breath'.split()]
sounds += ['colmillos_' + n for n in 'leap flinch hurt death catch lash lash_swing lash_hit release bite lash_tail dissolve parasite land'.split()]
sounds += ['garrador_voice_' + n for n in '1e 1f 55 3d'.split()] + ['garrador_' + n for n in '6c 6d 71'.split()]
sounds += ['regenerator_' + n for n in '0e 35 1c 25 18 1f 32 33'.split()] + ['armadura_' + n for n in '11 04 07 36 1e 1f 20 21'.split()]
for n in sounds: put(f'audio/{n}.wav', silence)
