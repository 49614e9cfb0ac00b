using System;
using System.Windows.Media;
using System.Xml.Serialization;
using BrabeLia.Scope.ScopeApp.Common.Models;
using BrabeLia.Scope.Common;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models
{
  /// <summary>
  /// This class represents a Channel in the Scope Module
  /// </summary>
  [Serializable]
  public class ScopeChannel
  {
    /// <summary>
    /// Info on what variable we are plotting
    /// </summary>
    private ScopeExtendedVariableInfo variableInfo;
    [XmlIgnore]
    public ScopeExtendedVariableInfo VariableInfo
    {
      get
      {
        // Never returns null. An unset channel reports the shared empty variable info.
        return variableInfo ?? CommonSettings.EmptyVariableInfo;
      }
      set
      {
        variableInfo = value;
      }
    }

    /// <summary>
    /// Only the name is serialized; the full info is XmlIgnore. On load, the parameterless
    /// constructor supplies a fresh info object whose Name this setter fills.
    /// </summary>
    [XmlAttribute]
    public string VariableName
    {
      get
      {
        return VariableInfo.Name;
      }
      set
      {
        // A channel on the shared empty info gets one of its own first, so the name does not
        // rename the empty info of every other channel.
        if (ReferenceEquals(VariableInfo, CommonSettings.EmptyVariableInfo)) variableInfo = new ScopeExtendedVariableInfo();
        VariableInfo.Name = value;
      }
    }

    /// <summary>
    /// Value Per division is a multiplier for the V/Div display
    /// </summary>
    [XmlAttribute]
    public double ValuePerDivision { get; set; }
    /// <summary>
    /// Position represents the positional offset of the scale.  (0.5 = center)
    /// </summary>
    [XmlAttribute]
    public double Position { get; set; }
    /// <summary>
    /// Represents the non-positional offset that should be applied to a per channel basis.  Used for zeroing waveforms.
    /// </summary>
    [XmlAttribute]
    public double Offset { get; set; }
    /// <summary>
    /// Is this channel visible?
    /// </summary>
    [XmlAttribute]
    public bool Visible { get; set; }


    /// <summary>
    /// Used to store the settings specific to this user's experience.
    /// </summary>
    [XmlIgnore]
    public ScopeChannelUserAppSettings UserAppSettings { get; set; }

    /// <summary>
    /// Needs UserAppSettings to be non-null, which the constructor ensures. The colour is not part
    /// of the channel's XML.
    /// </summary>
    [XmlIgnore]
    public Color Color
    {
      get
      {
        return UserAppSettings.Color;
      }
      set
      {
        UserAppSettings.Color = value;
      }
    }

    /// <summary>
    /// Create a channel to display data
    /// </summary>
    public ScopeChannel() : this(new ScopeExtendedVariableInfo()) { }
    /// <summary>
    /// Create a channel with specific variable info
    /// </summary>
    /// <param name="info"></param>
    public ScopeChannel(ScopeExtendedVariableInfo info)
    {
      VariableInfo = info;
      // These defaults (unit scale, centred, visible) remain for any attribute missing from loaded
      // XML.
      ValuePerDivision = 1d;
      Position = 0.5d;
      Visible = true;
      UserAppSettings = new ScopeChannelUserAppSettings();
    }
  }
}
