// Stand-in for the virtual-receipt library's storage-type enum (VR_API.ENUM); only the member the plug-in names.
namespace VR_API.ENUM
{
    public enum VReceiptStorageType
    {
        SQL
    }
}
