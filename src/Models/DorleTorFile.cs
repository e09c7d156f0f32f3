/*
 * Carries a file's two names, its length and its content bytes, which default to empty.
 */
namespace DorleTor.Models;

public class DorleTorFile
{
	public string Name { get; set; } = string.Empty;
	public string FileName { get; set; } = string.Empty;
	public long Length { get; set; }
	public byte[] Buffers { get; set; } = Array.Empty<byte>();
}
