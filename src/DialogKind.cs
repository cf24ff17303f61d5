namespace RemoteDesk.App;

/// <summary>UcDialog penceresinin türü: simge ve renkleri seçer.</summary>
public enum DialogKind { Info, Success, Warning, Error, Question, Connection }
