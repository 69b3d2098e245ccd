// The stand-in game's start: loads the mod from its folder, then reads the player's and the game's
// commands from standard input, one a line, and prints what happens. Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using Verse.AI;
using RimWorld;

namespace StandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Game.Start(args.Length > 0 ? args[0] : ".");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit") Game.Execute(line);
        }
    }

    public static partial class Game
    {
        public static void Execute(string line)
        {
            var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            try { Command(a); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is InvalidCastException || e is BadInput)
            {
                Report($"{a[0]}: {(e is BadInput ? e.Message : "bad arguments")}");
            }
            catch (Exception e) { Log.Error($"{a[0]} failed: {e.GetType().Name}: {e.Message} {e.StackTrace?.Split('\n').FirstOrDefault()?.Trim()}"); }
        }

        private class BadInput : Exception { public BadInput(string m) : base(m) { } }

        private static Thing ById(string id) =>
            Things.FirstOrDefault(t => t.thingIDNumber.ToString() == id) ?? throw new BadInput("no thing with id " + id);
        private static Pawn PawnById(string id) => ById(id) as Pawn ?? throw new BadInput(id + " is not a pawn");
        private static T Def<T>(string name) where T : Def, new() => DefDatabase<T>.GetNamed(name, false) ?? throw new BadInput($"no {typeof(T).Name} named {name}");
        private static IntVec3 Cell(string x, string z)
        {
            var c = new IntVec3(int.Parse(x), 0, int.Parse(z));
            return c.InBounds ? c : throw new BadInput(c + " is off the map");
        }
        private static Faction FactionArg(string s, Faction fallback) =>
            s == null ? fallback : s == "none" ? null : FactionUtility.DefaultFactionFrom(s == "colony" ? FactionDefOf.Colony : Def<FactionDef>(s));

        private static void Command(string[] a)
        {
            string Arg(int i) => i < a.Length ? a[i] : null;
            switch (a[0])
            {
                case "spawn":
                {
                    var def = Def<ThingDef>(a[1]);
                    var c = Cell(a[2], a[3]);
                    string f = Arg(4) != null && !int.TryParse(Arg(4), out _) ? Arg(4) : null;
                    int count = int.TryParse(a.Last(), out int n) && a.Length > 4 ? n : 1;
                    Thing t;
                    if (def.race != null)
                    {
                        var kind = DefDatabase<PawnKindDef>.AllDefs.FirstOrDefault(k => k.race == def) ?? throw new BadInput("no kind of race " + def.defName);
                        t = PawnGenerator.GeneratePawn(kind, FactionArg(f, FactionUtility.DefaultFactionFrom(kind.defaultFactionType)));
                    }
                    else
                    {
                        t = ThingMaker.MakeThing(def);
                        t.stackCount = count;
                        t.SetFactionDirect(FactionArg(f, def.category == ThingCategory.Building ? FactionUtility.DefaultFactionFrom(FactionDefOf.Colony) : null));
                    }
                    GenSpawn.Spawn(t, c);
                    Report($"spawned {t} at {c}");
                    break;
                }
                case "pawn":
                {
                    var kind = Def<PawnKindDef>(a[1]);
                    var c = Cell(a[2], a[3]);
                    var rest = a.Skip(4).ToList();
                    string f = rest.FirstOrDefault(s => s != "female" && s != "male" && !int.TryParse(s, out _));
                    var p = PawnGenerator.GeneratePawn(kind, FactionArg(f, FactionUtility.DefaultFactionFrom(kind.defaultFactionType)));
                    if (rest.Contains("female") || rest.Contains("male"))
                    {
                        p.gender = rest.Contains("female") ? Gender.Female : Gender.Male;
                        if (p.story != null) p.story.headGraphicPath = GraphicDatabaseHeadRecords.GetHeadRandom(p.gender, p.story.SkinColor, p.story.crownType).GraphicPath;
                    }
                    string age = rest.FirstOrDefault(s => int.TryParse(s, out _));
                    if (age != null)
                    {
                        p.ageTracker.AgeBiologicalTicks = long.Parse(age) * Pawn_AgeTracker.TicksPerYear;
                        p.ageTracker.BirthAbsTicks = Ticks - p.ageTracker.AgeBiologicalTicks;
                    }
                    GenSpawn.Spawn(p, c);
                    Report($"spawned {p} at {c}");
                    break;
                }
                case "tick": DoTicks(a.Length > 1 ? int.Parse(a[1]) : 1); Report("tick " + Ticks); break;
                case "time": Ticks = int.Parse(a[1]); Report($"tick {Ticks}, year {GenDate.YearsPassed}"); break;
                case "look": foreach (var t in a.Length > 1 ? new List<Thing> { ById(a[1]) } : Things.ToList()) Look(t); break;
                case "gizmos":
                {
                    int i = 0;
                    foreach (var g in ById(a[1]).GetGizmos().ToList())
                    {
                        var c = g as Command;
                        Report($"{i++}: {c?.defaultLabel} - {c?.defaultDesc}" + (g.disabled ? " [disabled" + (g.disabledReason != null ? ": " + g.disabledReason : "") + "]" : ""));
                    }
                    break;
                }
                case "click":
                {
                    var g = ById(a[1]).GetGizmos().ElementAtOrDefault(int.Parse(a[2])) as Command ?? throw new BadInput("no gizmo " + a[2]);
                    if (g.disabled) Report($"{g.defaultLabel} is disabled"); else { Report("clicked " + g.defaultLabel); g.Run(); }
                    break;
                }
                case "menu":
                {
                    int i = 0;
                    foreach (var o in ById(a[1]).GetFloatMenuOptions(PawnById(a[2])).ToList()) Report($"{i++}: {o.label}" + (o.action == null ? " [disabled]" : ""));
                    break;
                }
                case "choose":
                {
                    var o = ById(a[1]).GetFloatMenuOptions(PawnById(a[2])).ElementAtOrDefault(int.Parse(a[3])) ?? throw new BadInput("no option " + a[3]);
                    if (o.action == null) Report($"{o.label} is disabled"); else { Report("chose " + o.label); o.action(); }
                    break;
                }
                case "draft": PawnById(a[1]).drafter.Drafted = a[2] == "on"; Report($"{a[1]} drafted: {a[2] == "on"}"); break;
                case "goto": PawnById(a[1]).drafter.TakeOrderedJob(new Job(JobDefOf.Goto, Cell(a[2], a[3]))); Report($"{a[1]} goes to ({a[2]}, {a[3]})"); break;
                case "wear": PawnById(a[1]).apparel.Wear(ById(a[2]) as Apparel ?? throw new BadInput(a[2] + " is not apparel")); Report($"{a[1]} wears {a[2]}"); break;
                case "equip": PawnById(a[1]).equipment.AddEquipment((ThingWithComps)ById(a[2])); Report($"{a[1]} equips {a[2]}"); break;
                case "own": PawnById(a[1]).ownership.Claim(ById(a[2]) as Building_Bed ?? throw new BadInput(a[2] + " is not a bed")); Report($"{a[1]} owns {a[2]}"); break;
                case "power":
                {
                    var comp = ById(a[1]).TryGetComp<CompPowerTrader>() ?? throw new BadInput(a[1] + " has no power");
                    comp.PowerOn = a[2] == "on";
                    Report($"{a[1]} power {(comp.PowerOn ? "on" : "off")}");
                    break;
                }
                case "put":
                {
                    var t = ById(a[1]);
                    var container = ById(a[2]);
                    if (container is Building_Casket casket) { if (!casket.TryAcceptThing(t)) Report(container + " is full"); }
                    else { t.Position = container.Position; Report($"{t} put on {container}"); }
                    break;
                }
                case "hediff": AddHediff(PawnById(a[1]), Def<HediffDef>(a[2]), Arg(3)); break;
                case "damage":
                    ById(a[1]).TakeDamage(new DamageInfo(a.Length > 3 ? Def<DamageDef>(a[3]) : DamageDefOf.Cut, int.Parse(a[2])));
                    break;
                case "kill":
                {
                    var t = ById(a[1]);
                    if (t is Pawn p && p.health != null) HealthUtility.GiveInjuriesToKill(p); else t.Destroy(DestroyMode.Kill);
                    break;
                }
                case "incident":
                {
                    var def = Def<IncidentDef>(a[1]);
                    Report("storyteller can use it now: " + def.Worker.StorytellerCanUseNow());
                    Report("executed: " + def.Worker.TryExecute(IncidentMakerUtility.DefaultParmsNow(Find.Storyteller.def, IncidentCategory.ThreatBig)));
                    break;
                }
                case "draw": foreach (var t in Things.ToList()) t.Draw(); break;
                case "save": Save(a[1]); break;
                case "load": Load(a[1]); break;
                default: throw new BadInput("unknown command");
            }
        }

        private static void AddHediff(Pawn p, HediffDef def, string partName)
        {
            var part = partName == null ? null : p.health.parts.FirstOrDefault(b => b.name == partName) ?? throw new BadInput("no part " + partName);
            if (def.hediffClass == typeof(Hediff_Injury)) p.health.AddInjury(def, part ?? p.health.parts.RandomElement(), 10f);
            else if (def.hediffClass == typeof(Hediff_MissingPart))
            {
                part = part ?? p.health.parts.Where(b => !b.vital).RandomElement();
                p.health.hediffSet.hediffs.RemoveAll(h => h.part == part);
                p.health.AddHediff(new Hediff_MissingPart { def = def, part = part });
            }
            else
            {
                var h = (Hediff)Activator.CreateInstance(def.hediffClass);
                h.def = def; h.part = part;
                p.health.AddHediff(h);
            }
            p.health.CheckState();
            Report($"{p} gets {def.defName}" + (part != null ? " on " + part : ""));
        }

        private static void Look(Thing t)
        {
            string inspect = t.GetInspectString();
            Report($"id {t.thingIDNumber} {t.def.defName} {t.GetType().FullName} at {t.Position} faction {t.Faction?.ToString() ?? "none"} hp {t.HitPoints}/{t.MaxHitPoints}"
                + (t.stackCount != 1 ? " x" + t.stackCount : "") + (t.forbidden ? " forbidden" : "") + (string.IsNullOrEmpty(inspect) ? "" : " | " + inspect.Replace("\n", " | ")));
            if (!(t is Pawn p) || p.health == null) return;
            string List<T>(IEnumerable<T> l) => l == null || !l.Any() ? "none" : string.Join(", ", l);
            Report($"  {p.Name?.ToString() ?? p.def.label}, {p.gender}, age {p.ageTracker.AgeBiologicalYears}{(p.Dead ? ", dead" : p.Downed ? ", downed" : "")}{(p.Drafted ? ", drafted" : "")}, job {p.CurJob?.ToString() ?? "none"}"
                + (Verse.AI.Group.LordUtility.GetLord(p) is var lord && lord != null ? ", lord " + lord : "") + $", rest {p.needs.rest.CurLevel:0.###}, food {p.needs.food.CurLevel:0.###}"
                + (p.needs.joy != null ? $", joy {p.needs.joy.CurLevel:0.##}, comfort {p.needs.comfort.CurLevel:0.##}" : ""));
            Report($"  hediffs: {List(p.health.hediffSet.hediffs)}; thoughts: {List(p.needs.mood?.thoughts.thoughts.Select(x => x.defName))}");
            if (p.story != null)
                Report($"  traits: {List(p.story.traits.allTraits.Select(x => x.def.defName))}; backstories: {p.story.childhood?.uniqueSaveKey} / {p.story.adulthood?.uniqueSaveKey}; hair {p.story.hairDef?.defName} {p.story.hairColor}; skills: {List(p.skills.skills)}");
            string Q(Thing x) => x + (x.TryGetQuality(out var q) ? " " + q : "");
            Report($"  apparel: {List(p.apparel.WornApparel.Select(Q))}; equipment: {(p.equipment.Primary == null ? "none" : Q(p.equipment.Primary))}; inventory: {List(p.inventory.container.things.Select(x => $"{x.def.defName} x{x.stackCount}"))}; carrying: {p.carriedThing?.ToString() ?? "none"}");
            Report($"  graphics: {List(p.Drawer.renderer.graphics.All)}");
        }
    }
}
