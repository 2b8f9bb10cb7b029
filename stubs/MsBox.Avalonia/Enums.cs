// Stands in for MsBox.Avalonia.Enums (ButtonEnum, ButtonResult, Icon).
namespace MsBox.Avalonia.Enums;

public enum ButtonEnum { Ok, YesNo, OkCancel, OkAbort, YesNoCancel, YesNoAbort }

public enum ButtonResult { Ok, Yes, No, Abort, Cancel, None }

public enum Icon { None, Info, Warning, Error, Question, Success }
