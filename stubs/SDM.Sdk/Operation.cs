// Stand-in for the host SDK's SDM.Equipment.Operation (not served): operation modes.
namespace SDM.Equipment.Operation;

/// <summary>设备操作模式。</summary>
public enum OperationMode
{
    Engineer,
    Admin
}
