/*
 * Keeps a sheet's area, date and as-built flag as one newline-joined string under a single drawing
 * key, written in the order area, date, then "B" or "P". Reads split that string back by position.
 */
using System;
using JalteRo.Core.Summary;

namespace JalteRo.Cad;

/// <summary>啟始圖所填的三個欄位（面積／日期／竣工），存在圖檔裡，跟著圖檔走。</summary>
public static class SheetTextStore
{
    private const string Key = "SHEET_TEXTS";

    public static Saved Read(Autodesk.AutoCAD.DatabaseServices.Database db)
    {
        // A missing entry becomes an empty string, so each part reads as "" and the flag as null.
        var parts = (DrawingStore.Read(db, Key) ?? "").Split('\n');
        string Part(int i) => parts.Length > i ? parts[i].Trim() : "";
        // Any third part other than "B" or "P" gives null, not false.
        return new Saved(Part(0), Part(1),
            Part(2) == "B" ? true : Part(2) == "P" ? false : null);
    }

    /// <summary>面積優先取工地（<see cref="SiteStore"/>）的值；工地沒有時才用圖檔裡存的，
    /// 兩者都沒有再退回 <see cref="SiteStore.AreaOr"/>。</summary>
    public static string Area(Autodesk.AutoCAD.DatabaseServices.Database db, string drawingPath)
    {
        var site = SiteStore.Read(db);
        if (site != null && site.IsSet && !string.IsNullOrEmpty(site.Area)) return site.Area;
        var saved = Read(db).Area;
        return string.IsNullOrEmpty(saved) ? SiteStore.AreaOr(db, drawingPath) : saved;
    }

    /// <summary>三個欄位存進圖檔。面積有填時同步進工地，但先讀現值、只在真的變了時才寫。</summary>
    public static void Write(Autodesk.AutoCAD.DatabaseServices.Database db, string area, string date, bool asBuilt)
    {
        // Newlines inside area or date become spaces so that each value keeps its position when
        // split.
        DrawingStore.Write(db, Key, string.Join('\n',
            area.Replace("\n", " "), date.Replace("\n", " "),
            asBuilt ? "B" : "P"));
        if (area.Length > 0)
        {
            var site = SiteStore.Read(db);
            // The site is rewritten only if an existing record's area differs ordinally.
            if (site != null && site.IsSet && !site.Area.Equals(area, StringComparison.Ordinal))
            {
                site.Area = area;
                SiteStore.Write(db, site);
            }
        }
    }

    public static string DateOr(Autodesk.AutoCAD.DatabaseServices.Database db)
    {
        var saved = Read(db).Date;
        // An empty saved date falls back to today's date as formatted by Kop.Date.
        return string.IsNullOrEmpty(saved) ? Kop.Date(DateTime.Today) : saved;
    }

    public sealed record Saved(string Area, string Date, bool? AsBuilt);
}
