namespace Fenribex.Pos.IScale.Enums
{
    /// <summary>
    /// Result of a weight request. The plug-ins name the same states differently, so those names
    /// share one value.
    /// </summary>
    public enum ScaleStatus
    {
        Ok = 0,
        OK = Ok,
        Success = Ok,

        Closed = 1,
        NOT_OPEN = Closed,
        ErrorScalePortNotOpen = Closed,

        LptNotFound = 2,
        NOT_CONFIGURED = LptNotFound,
        ErrorScalePortNotAssigned = LptNotFound,

        ERROR = 3
    }
}
