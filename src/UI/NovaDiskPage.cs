/*
 * Plain mutable data holders for a disk page: one describes a path entry with size, risk, action
 * text, tree-view state and screen rectangles, the other summarises one drive's capacity. Neither
 * computes anything, so sizes, percentages and layout stay as callers set them.
 */
using System.Collections.Generic;
using System.Drawing;

namespace VelteRix.Prototype.UI;

public class NovaDiskItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public long SizeBytes { get; set; }
    /// <summary>
    /// Nothing here derives SizeGB from SizeBytes, so keep both in step whenever either changes.
    /// </summary>
    public double SizeGB { get; set; }
    public double PctOfUsed { get; set; }
    public string RiskLevel { get; set; } = "SAFE";
    public string Owner { get; set; } = "";
    public string Icon { get; set; } = "📁";
    public string Badge { get; set; } = "";
    public string Description { get; set; } = "";
    public string Consequence { get; set; } = "";
    public string ActionTitle { get; set; } = "🚀 立即处置";
    public string SecondaryTitle { get; set; } = "";
    public string RecommendedAction { get; set; } = "";
    public bool IsRelocated { get; set; } = false;
    public bool PathExists { get; set; } = false;
    public Rectangle Bounds { get; set; } = Rectangle.Empty;
    
    // TreeView Fields
    public bool IsExpanded { get; set; }
    public bool IsChecked { get; set; }
    public int Level { get; set; }
    /// <summary>
    /// Children lets entries nest, with Level holding depth; the list starts empty, so callers can
    /// add without a null check.
    /// </summary>
    public List<NovaDiskItem> Children { get; set; } = new();
    public Rectangle CheckBoxBounds { get; set; }
    public Rectangle ExpandBtnBounds { get; set; }
    public Rectangle ActionBtnBounds { get; set; }
    public Rectangle TreemapBounds { get; set; }
}

public class DriveCardInfo
{
    public string Letter { get; set; } = "C";
    public string Label { get; set; } = "系统盘";
    public double TotalGB { get; set; }
    public double FreeGB { get; set; }
    public double UsedGB { get; set; }
    public double UsedPct { get; set; }
    public Rectangle Bounds { get; set; } = Rectangle.Empty;
}
