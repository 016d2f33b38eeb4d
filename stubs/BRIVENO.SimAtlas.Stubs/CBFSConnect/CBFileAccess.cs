// Stand-in for the CBFS Connect library's access-right flags (the Windows file access bits).
namespace callback.CBFSConnect;

[Flags]
public enum CBFileAccess : uint
{
    file_read_data = 0x0001,
    file_add_file = 0x0002,
    file_add_subdirectory = 0x0004,
    file_read_ea = 0x0008,
    file_write_ea = 0x0010,
    file_read_attributes = 0x0080,
    file_write_attributes = 0x0100,
    Delete = 0x10000
}
