/*
 * Exercises the panel that opens with the inventory: its buttons and status line, knob inputs and
 * sliders, the pool field, presets, reset and JSON import, apply and refresh, and copy and export.
 * The tests act through World's Open, Click, Type and Step, then check the draft, the shown texts
 * and the cfg file.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace WaveLab.Tests;

/// <summary>Jobs 2 to 6: the panel, its knobs, the pool and presets, apply and refresh, copy and export.</summary>
public class PanelTests
{
    /// <summary>
    /// Takes the first text under each button, hidden ones included, so the list follows button
    /// order in the hierarchy; an empty array means no buttons exist under the GUI root.
    /// </summary>
    private static string[] Buttons(World world) => world.Gui.GetComponentsInChildren<Button>().Select(b => b.GetComponentsInChildren<TMP_Text>(true)[0].text).ToArray();

    [Fact]
    public void ThePanelShowsWithTheInventoryAndHidesWithIt()
    {
        using World world = new World();
        Assert.Empty(Buttons(world));
        world.Open();
        Assert.Contains("WAVELAB · НАСТРОЙЩИК ВОЛН", world.Shown);
        Assert.Contains("АДМИНИСТРАТОР · Остановлен · волна 0", world.Shown);
        // The first thirteen buttons are five round controls followed by eight section buttons, in
        // this order.
        Assert.Equal(new[] { "Старт", "Пауза / продолжить", "Следующая волна", "Очистить мобов", "Стоп + очистка", "Ритм", "Число", "Спавн", "Сила", "Звёзды", "Награды", "Состав", "Пресеты" }, Buttons(world).Take(13));
        world.Click("Закрыть"); world.Step(.1f);
        Assert.Empty(Buttons(world));
        // Hiding the inventory from outside the panel must also remove the panel by the next step.
        world.Open(); InventoryGui.instance.Hide(); world.Step(.1f);
        Assert.Empty(Buttons(world));
    }

    [Fact]
    public void KnobsSnapToStepReadACommaAndRefuseValuesOutOfRange()
    {
        using World world = new World();
        world.Open();
        // Input 8 holds BatchDelay: the comma is read as a decimal point, and 0.34 is snapped to
        // 0.3.
        world.Type(8, "0,34");
        Assert.Equal("0.3", world.Inputs[8].text);
        // Slider 2 drives Preparation, and 7.6 lands on 8 in its field.
        world.Gui.GetComponentsInChildren<Slider>()[2].value = 7.6f;
        Assert.Equal("8", world.Inputs[2].text);
        // A StartWave of 2000 is out of range, so the field returns to 1, a notice names the knob,
        // and the draft keeps 1.
        world.Type(0, "2000"); world.Step(.1f);
        Assert.Equal("1", world.Inputs[0].text);
        Assert.Contains("Значение вне диапазона: Начальная волна", world.Shown);
        Assert.Equal((.3f, 8f, 1f), (world.Draft("BatchDelay"), world.Draft("Preparation"), world.Draft("StartWave")));
    }

    [Fact]
    public void PoolFieldPresetsResetAndJsonImportEditTheDraft()
    {
        using World world = new World();
        world.Open(); world.Click("Состав"); world.Type(0, "Wolf:1:1");
        Assert.Equal("Wolf:1:1", world.DraftPool());
        // Picking the mountain preset replaces the pool and also leaves the preset's JSON in the
        // clipboard, which the test edits to BatchDelay 2.5 for the import below.
        world.Click("Пресеты"); world.Click("Горы");
        Assert.Equal("Wolf:80:1,Fenring:15:4,StoneGolem:3:8", world.DraftPool());
        string preset = GUIUtility.systemCopyBuffer.Replace("\"Value\": 0.8", "\"Value\": 2.5");
        // Reset brings back the default pool, so the import can be seen restoring the preset.
        world.Click("Сброс всех крутилок");
        Assert.Equal("Greyling:70:1,Neck:30:1,Greydwarf:15:4,Greydwarf_Shaman:5:6", world.DraftPool());
        GUIUtility.systemCopyBuffer = preset; world.Click("Импорт JSON из буфера");
        Assert.Equal(("Wolf:80:1,Fenring:15:4,StoneGolem:3:8", 2.5f), (world.DraftPool(), world.Draft("BatchDelay")));
        // Each bad import is refused: broken JSON, another format tag, a renamed key, or an
        // out-of-range value. The draft keeps the 2.5 from the last good import.
        foreach (string bad in new[] { "{", preset.Replace("WaveLab-1", "WaveLab-2"), preset.Replace("\"Key\": \"Seed\"", "\"Key\": \"Gold\""), preset.Replace("\"Value\": 2.5", "\"Value\": 99") })
        {
            GUIUtility.systemCopyBuffer = bad; world.Click("Импорт JSON из буфера"); world.Step(.1f);
            Assert.Contains("Импорт отклонён: ", world.Shown);
        }
        Assert.Equal(2.5f, world.Draft("BatchDelay"));
    }

    [Fact]
    public void ApplyChecksEveryPrefabWritesTheCfgAndRefreshRestoresTheServerValues()
    {
        using World world = new World();
        world.Open(); world.Click("Состав");
        // Deer and Coins exist as prefabs but are refused as combat creatures, and the boss is
        // refused by its own rule; none of these pools reaches the cfg.
        foreach ((string pool, string refusal) in new[] { ("Greyling:1:1,Dragon:1:1", "Не найден боевой моб: Dragon"), ("Deer:1:1", "Не найден боевой моб: Deer"), ("Coins:1:1", "Не найден боевой моб: Coins"), ("Eikthyr:1:1", "Боссы запрещены: Eikthyr") })
        {
            world.Type(0, pool); world.Click("Применить на сервере"); world.Step(.1f);
            Assert.Contains(refusal, world.Shown);
        }
        Assert.Contains("Creatures = Greyling:70:1,", File.ReadAllText(world.Cfg));
        world.Type(0, "Wolf:1:1"); world.Click("Применить на сервере"); world.Step(.1f);
        Assert.Contains("Применено.", world.Shown);
        Assert.Contains("Creatures = Wolf:1:1", File.ReadAllText(world.Cfg));
        // The draft changes to Troll while the cfg is edited on disk and reloaded, so the apply
        // finds the server's settings newer than the draft's and refuses.
        world.Type(0, "Troll:1:1"); File.WriteAllText(world.Cfg, File.ReadAllText(world.Cfg).Replace("Gold = 0", "Gold = 3")); world.Step(1.1f);
        world.Click("Применить на сервере"); world.Step(.1f);
        Assert.Contains("Настройки изменились. Нажмите Обновить с сервера.", world.Shown);
        world.Click("Обновить с сервера");
        // Refresh discards the Troll draft and takes the applied pool plus Gold 3 from disk.
        Assert.Equal(("Wolf:1:1", 3f), (world.DraftPool(), world.Draft("Gold")));
    }

    [Fact]
    public void CopyJsonFillsTheClipboardAndExportWritesAFileOnTheServer()
    {
        using World world = new World();
        world.Open(); world.Click("Копировать JSON");
        string copied = GUIUtility.systemCopyBuffer;
        Assert.Contains("\"Format\": \"WaveLab-1\"", copied);
        world.Click("Экспорт на сервере");
        // Single fails unless the export produced exactly one matching file.
        string file = Directory.GetFiles(Path.Combine(world.Folder, "BepInEx", "config", "WaveLab"), "waves-*.json").Single();
        Assert.Equal(copied, File.ReadAllText(file));
    }
}
