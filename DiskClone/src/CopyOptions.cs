using System.Collections.Generic;
using System.Text;

namespace DiskClone {
  // Volby jednoho kopírování a nečitelné úseky zdroje, které záchranný režim nahradil nulami.
  public sealed class CopyOptions {
    public bool Rescue, SkipZeros, FileTarget;
    public long BadBytes;
    public readonly List<RescueSegment> Bad = new List<RescueSegment>();

    /// <summary>
    /// A sector that starts where the previous range ends extends that range.
    /// </summary>
    public void Record(long position, int length) {
      BadBytes += length;
      int last = Bad.Count - 1;
      if (last >= 0 && Bad[last].Start + Bad[last].Length == position) { RescueSegment joined = Bad[last]; joined.Length += length; Bad[last] = joined; return; }
      Bad.Add(new RescueSegment { Start = position, Length = length, State = RescueState.Final });
    }

    /// <summary>
    /// The same shape as RescueMap.BadList: a header line, then offset;length;state lines.
    /// </summary>
    public string Map() {
      StringBuilder text = new StringBuilder();
      text.AppendLine("# DiskClone – nečitelné úseky zdroje (offset v bajtech; délka v bajtech; stav)");
      foreach (RescueSegment s in Bad) text.Append(s.Start).Append(';').Append(s.Length).Append(';').AppendLine("nečitelné");
      return text.ToString();
    }
  }
}
