namespace RemoteDesk.App.Features;

public enum TransferState { Waiting, Running, Completed, Failed }
