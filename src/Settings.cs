/*
 * Holds the wave tester's tunable values, one float per entry in the static Knobs table, plus a
 * text pool of creature entries. Validate checks each value against its knob's range and integer
 * step and then cross-checks related values. Decode parses a newline-separated key=value preset,
 * requires every knob and Pool exactly once, and validates before returning; Encode writes the
 * same format. Count, Factor and Stars derive per-wave enemy count, stat multipliers and star
 * level, and Pick draws a weighted creature among entries unlocked by the given wave.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvevan.WaveLab;

/// <summary>
/// One parsed pool entry: prefab name, relative selection weight and the first wave where it may be
/// drawn.
/// </summary>
public sealed class CreatureChoice { public string Prefab; public float Weight; public int FromWave; }

public sealed class Settings
{ 
    /// <summary>
    /// Starts with every knob's default; the static Knobs array is initialized before any instance
    /// is built, even though it is declared further down.
    /// </summary>
    public readonly Dictionary<string,float> Values = Knobs.ToDictionary(k=>k.Key,k=>k.Default); 
    /// <summary>
    /// Entries are Prefab:weight:firstWave separated by commas; here Greydwarf joins the draw from
    /// wave 4 with weight 15 beside the 100 of the two wave-1 entries.
    /// </summary>
    public string Pool = "Greyling:70:1,Neck:30:1,Greydwarf:15:4,Greydwarf_Shaman:5:6"; 
    /// <summary>
    /// Reads Values directly, so getting an unknown key throws KeyNotFoundException, while setting
    /// one adds it.
    /// </summary>
    public float this[string key]
    {
        get=>Values[key];
        set=>Values[key]=value;
    } 
    /// <summary>
    /// Copies only the knob keys and Pool, so any extra key added through the indexer is dropped.
    /// </summary>
    public Settings Copy()
    { 
        Settings copy=new(){Pool=Pool};
        foreach(Knob k in Knobs) copy[k.Key]=this[k.Key];
        return copy;
    } 
    public void Validate()
    { 
        // Step 1 marks integer knobs, so StartWave 2.5 fails, but other steps are not enforced:
        // BatchDelay 0.85 passes. NaN needs its own test because every comparison with NaN is
        // false and would slip past the range checks.
        foreach(Knob k in Knobs) if(!Values.TryGetValue(k.Key,out float value)||float.IsNaN(value)||float.IsInfinity(value)||value<k.Min||value>k.Max||k.Step==1&&value!=(int)value) throw new ArgumentException("Недопустимо: "+k.Name); 
        if(this["FinalWave"]>0&&this["FinalWave"]<this["StartWave"])throw new ArgumentException("Последняя волна раньше начальной."); 
        if(this["RadiusMin"]>this["RadiusMax"])throw new ArgumentException("Минимальный радиус больше максимального."); 
        // The safety radius only has to fit inside RadiusMax when spawning around players
        // (AroundArena below 0.5).
        if(this["AroundArena"]<.5f&&this["PlayerSafety"]>this["RadiusMax"])throw new ArgumentException("Радиус безопасности больше радиуса появления у игрока."); 
        if(this["BaseStars"]>this["MaxStars"])throw new ArgumentException("Начальные звёзды больше предела.");
        // Calls Choices, so a malformed Pool throws here too; an entry unlocked by StartWave
        // guarantees Pick has something to draw from the first wave on.
        if(!Choices().Any(c=>c.FromWave<=this["StartWave"])) throw new ArgumentException("Нет доступного существа на первой волне.");
    } 
    public CreatureChoice[] Choices()
    {
        if(Pool==null||Pool.Length>4096) throw new ArgumentException("Слишком длинный список существ."); 
        // An empty Pool splits into one empty entry, which then fails the per-entry format check.
        string[] parts=Pool.Split(',');
        if(parts.Length<1||parts.Length>64)throw new ArgumentException("Нужно 1–64 записи существ.");
        return parts.Select(part=>
        { 
            string[] data=part.Trim().Split(':');
            // Entries are trimmed first, so spaces after commas are fine; names allow only
            // letters, digits and underscores, weight must be in (0, 10000] in invariant culture,
            // and first wave 1 to 10000. Duplicate prefabs are accepted and their weights add up
            // in Pick.
            if(data.Length!=3||data[0].Length<1||data[0].Length>80||data[0].Any(c=>!char.IsLetterOrDigit(c)&&c!='_')||!float.TryParse(data[1],NumberStyles.Float,CultureInfo.InvariantCulture,out float weight)||float.IsNaN(weight)||float.IsInfinity(weight)||weight<=0||weight>10000||!int.TryParse(data[2],out int since)||since<1||since>10000) throw new ArgumentException("Состав: Prefab:вес:первая_волна, через запятую.");
            return new CreatureChoice{Prefab=data[0],Weight=weight,FromWave=since};
        }).ToArray();
    }
    /// <summary>
    /// Round-trip R formatting lets Decode read back the exact same floats; Pool is written last.
    /// </summary>
    public string Encode()=>string.Join("\n",Knobs.Select(k=>k.Key+"="+this[k.Key].ToString("R",CultureInfo.InvariantCulture)))+"\nPool="+Pool; 
    public static Settings Decode(string text)
    { 
        if(text==null||text.Length>16000)throw new ArgumentException("Слишком большой пресет."); 
        Settings s=new(); HashSet<string> seen=new(); 
        // A trailing newline yields an empty last line, which has no '=' and is rejected.
        foreach(string line in text.Split('\n'))
        { 
            int i=line.IndexOf('='); 
            if(i<1)throw new ArgumentException("Повреждённый пресет."); 
            string key=line.Substring(0,i); 
            string value=line.Substring(i+1); 
            // Duplicates are rejected here, so each key counts once toward the completeness check
            // below.
            if(!seen.Add(key))throw new ArgumentException("Повтор параметра."); 
            if(key=="Pool")s.Pool=value;
            else if(s.Values.ContainsKey(key)&&float.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out float n))s[key]=n; 
            else throw new ArgumentException("Неизвестный параметр: "+key);
        } 
        // Knob count plus one for Pool; since unknown keys already threw, an equal count proves
        // nothing is missing.
        if(seen.Count!=Knobs.Length+1)throw new ArgumentException("Неполный пресет."); 
        s.Validate(); return s; 
    } 
    /// <summary>
    /// Validate treats step 1 as integer-only; Health, Damage and Speed pair with their Growth keys
    /// so Factor can find them by suffix.
    /// </summary>
    public static readonly Knob[] Knobs=
    { 
        new("Ритм","StartWave","Начальная волна",1,1,1000,1,"Номер первой волны нового теста. С него уже считается рост сложности."), 
        new("Ритм","FinalWave","Последняя волна (0=до 10000)",0,0,10000,1,"После зачистки указанной волны тест завершается. Даже бесконечный режим ограничен 10000 волнами."), 
        new("Ритм","Preparation","Подготовка, секунд",15,0,600,1,"Задержка первой волны после Старт."), 
        new("Ритм","WaitForClear","Ждать зачистки: 0/1",1,0,1,1,"1: после гибели всех тестовых мобов начинается отдых. 0: волны приходят по интервалу даже при живых врагах."), 
        new("Ритм","Rest","Отдых после зачистки, сек",45,0,600,1,"Гарантированная пауза после зачистки. Не создаёт подкреплений."), 
        new("Ритм","Interval","Интервал волн, секунд",90,5,600,1,"Только при Ждать зачистки=0. Минимальная пауза от старта предыдущей волны. Очередь спавна должна закончиться перед новой волной."), 
        new("Ритм","Timeout","Лимит боя, сек (0=нет)",0,0,1800,1,"По истечении оставшиеся тестовые мобы удаляются без лута и начинается отдых. 0: ждать до зачистки."), 
        new("Ритм","BatchSize","Мобов за порцию",2,1,16,1,"Большую волну создаём порциями: меньше разовая нагрузка."), 
        new("Ритм","BatchDelay","Пауза порций, секунд",0.8f,0.1f,10,.1f,"Пауза между порциями внутри одной волны. Это не бесконечные подкрепления."), 
        new("Число","BaseCount","Базовое число врагов",4,1,100,1,"Число врагов для первого участника на волне 1."), 
        new("Число","PerPlayer","За дополнительного игрока",2,0,30,1,"Добавка за каждого живого участника после первого."), 
        new("Число","CountGrowth","Добавка за волну",.5f,0,10,.1f,"Линейный рост количества относительно волны 1."), 
        new("Число","CountExponent","Множитель числа за волну",1f,1f,1.2f,.01f,"Дополнительный экспоненциальный рост: 1 отключает. Ограничен потолками."), 
        new("Число","WaveCap","Максимум в одной волне",16,1,120,1,"Общий потолок количества запланированных врагов волны."), 
        new("Число","AliveCap","Максимум живых тестовых",48,1,160,1,"Общий предел всех живых мобов WaveLab; обычные мобы не учитываются."), 
        new("Спавн","RadiusMin","Минимальный радиус, м",35,5,150,1,"Минимальное расстояние от выбранной точки спавна: игрок или центр арены."), 
        new("Спавн","RadiusMax","Максимальный радиус, м",65,5,180,1,"Верхний радиус. Реальное место ищется на сухой поверхности."), 
        new("Спавн","PlayerSafety","Не ближе к любому игроку, м",20,0,100,1,"Запрет появления рядом с любым живым игроком, в том числе вне тестовой команды."), 
        new("Спавн","ArenaRadius","Радиус участников, м",200,20,2000,1,"Участвуют живые игроки в этом радиусе от центра теста. Центр задаёт администратор своим местом при Старт."), 
        new("Спавн","AroundArena","Спавн от центра: 0/1",0,0,1,1,"0: около игроков по очереди. 1: кольцо вокруг неподвижного центра арены."), 
        new("Спавн","Behind","Предпочитать спину: 0/1",1,0,1,1,"Первые попытки спавна в секторе за спиной цели; затем круговой поиск."), 
        new("Спавн","Slope","Максимальный уклон, градусы",35,0,70,1,"Места круче указанного угла не подходят."), 
        new("Спавн","Altitude","Перепад высоты с целью, м",20,1,100,1,"Не создаёт врага на вершине или под обрывом далеко по высоте."), 
        new("Спавн","WaterMargin","Высота над водой, м",.5f,0,10,.1f,"Минимальное превышение земли над уровнем океана; подводный спавн запрещён."), 
        new("Спавн","Attempts","Попытки поиска места",30,5,100,1,"Если подходящее место не найдено, этот враг пропускается, без спавна под ногами."), 
        new("Сила","Health","Множитель здоровья",1,0.1f,10,.1f,"Умножает нативное здоровье, уже учитывающее звёзды."), 
        new("Сила","HealthGrowth","Прирост HP за волну, %",5,0,100,1,"Линейная добавка к множителю HP за каждую волну после первой."), 
        new("Сила","Damage","Множитель урона",1,0,10,.1f,"Масштабирует исходящий урон тестового моба, не урон игрока."), 
        new("Сила","DamageGrowth","Прирост урона за волну, %",2,0,100,1,"Линейная добавка к множителю урона после первой волны."), 
        new("Сила","Speed","Множитель скорости",1,.25f,3,.05f,"Скорость ходьбы, бега и плавания. Не ускоряет анимацию атаки."), 
        new("Сила","SpeedGrowth","Прирост скорости за волну, %",0,0,10,.1f,"Линейная добавка к скорости за волну; итог ограничен 3x."), 
        new("Сила","UnifiedFaction","Общая фракция врагов: 0/1",1,0,1,1,"Объединяет тестовых мобов во фракцию ForestMonsters, чтобы разные виды не дрались друг с другом."), 
        new("Сила","Hunt","Преследовать игроков: 0/1",1,0,1,1,"Задаёт нативный режим охоты и начальную цель. Особенности AI конкретного существа остаются ванильными."), 
        new("Звёзды","BaseStars","Начальные звёзды",0,0,5,1,"0 звёзд соответствует уровню существа 1."), 
        new("Звёзды","StarsEvery","Волн за +1 звезду (0=нет)",5,0,100,1,"За каждые N волн после первой добавляется звезда. Например 5: волна 6 получает +1."), 
        new("Звёзды","StarBonusChance","Шанс ещё +1 звезды, %",0,0,100,1,"Случайная дополнительная звезда для каждого моба независимо."), 
        new("Звёзды","MaxStars","Предел звёзд",2,0,5,1,"Верхняя граница звёзд. Для >2 не у всех существ есть отдельный внешний вид."), 
        new("Награды","InstantLoot","Мгновенный дроп: 0/1",1,0,1,1,"1: предметы появляются при смерти; 0: ванильная задержка до исчезновения тела."), 
        new("Награды","VanillaLoot","Ванильный лут: 0/1",0,0,1,1,"Обычная таблица дропа только тестовых мобов. По умолчанию выключена, чтобы тест не превращался в фарм."), 
        new("Награды","Gold","Монет с обычного моба",0,0,500,1,"Монеты падают на землю при смерти. 0 отключает эту дополнительную награду."), 
        new("Награды","GoldPerStar","Множитель монет за звезду",1.5f,1,5,.1f,"Итог: базовые монеты × множитель в степени числа звёзд; не более 5000."), 
        new("Награды","AllowBosses","Разрешить боссов: 0/1",0,0,1,1,"Включайте осознанно: убийство настоящего босса может открыть ванильную прогрессию мира."), 
        new("Награды","DisableNativeRaids","Отключить ванильные набеги: 0/1",1,0,1,1,"Не запускает новые случайные набеги во время теста. Уже начавшийся набег и спавнеры биомов сохраняются."), 
        new("Ритм","Seed","Seed случайности",12345,1,1000000,1,"Начальное состояние генератора случайности. Результат также зависит от движения команды и загруженной земли; это не повтор записи боя.") 
    }; 
    /// <summary>
    /// Player and wave counts below 1 act as 1. Defaults with 3 players at wave 5: 4 + 2*2 + 0.5*4
    /// = 10, times 1^4, ceiling 10, under WaveCap 16. With exponent 1.1: 10*1.4641 = 14.64, rounds
    /// up to 15. Pow overflowing to infinity still clamps to WaveCap before the int cast.
    /// </summary>
    public int Count(int wave,int players) => Math.Max(1,(int)Math.Min(this["WaveCap"],Math.Ceiling((this["BaseCount"]+this["PerPlayer"]*Math.Max(0,players-1)+this["CountGrowth"]*Math.Max(0,wave-1))*Math.Pow(this["CountExponent"],Math.Max(0,wave-1))))); 
    /// <summary>
    /// Needs a matching key+Growth knob or the indexer throws. Health 1 with HealthGrowth 5 at wave
    /// 11 gives 1*(1 + 5*10/100) = 1.5, then capped.
    /// </summary>
    public float Factor(string key,int wave,float cap)=>Math.Min(cap,this[key]*(1+this[key+"Growth"]*Math.Max(0,wave-1)/100f)); 
    /// <summary>
    /// StarsEvery 5: wave 6 adds 1 star, wave 11 adds 2, then the bonus roll and MaxStars clamp
    /// apply. A random number is consumed on every call, even at 0% chance, which shifts later
    /// draws from the same generator.
    /// </summary>
    public int Stars(int wave,Random random)=>Math.Min((int)this["MaxStars"],(int)this["BaseStars"]+(this["StarsEvery"]>0?Math.Max(0,wave-1)/(int)this["StarsEvery"]:0)+(random.NextDouble()*100<this["StarBonusChance"]?1:0)); 
    public string Pick(int wave,Random random)
    { 
        // Reparses Pool on each call; if no entry is unlocked yet the pool is empty and Last
        // throws, which Validate prevents for waves at or after StartWave.
        CreatureChoice[] pool=Choices().Where(c=>c.FromWave<=wave).ToArray(); 
        double value=random.NextDouble()*pool.Sum(c=>c.Weight);
        // Weights 70 and 30 with a draw of 0.75 give value 75: minus 70 leaves 5, minus 30 goes
        // negative, so Neck is chosen.
        foreach(CreatureChoice choice in pool){value-=choice.Weight;if(value<0)return choice.Prefab;}
        // Reached only if floating-point rounding keeps value at or above zero after the last
        // subtraction.
        return pool.Last().Prefab;
    }
}
