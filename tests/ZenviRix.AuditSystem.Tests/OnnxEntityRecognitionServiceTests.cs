/*
 * Writes a tiny ONNX model built by hand, along with vocab.txt and labels.txt, and runs
 * OnnxEntityRecognitionService over it. The model only looks up each token id in a fixed logits
 * table, so each token's label scores depend on that token alone. The tests check the person spans
 * returned, their source and word offsets, and the decision bands. They also check that a span
 * seen by overlapping windows comes back only once. Last, initialization must fail on an empty
 * folder and leave RecognizeAsync refusing to run.
 */
using System.Text;
using PrileVio.AuditModules.IdentityInformation;

namespace ZenviRix.AuditSystem.Tests;

public sealed class OnnxEntityRecognitionServiceTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("onnx-ner-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task RecognizesSpansWithSourceOffsetsAndDecisions()
    {
        await using var service = await CreateServiceAsync();

        // 张三 spans characters 3 to 5 of the text: 经, 办 and ： take positions 0 to 2, and those
        // three characters are not in the vocabulary, so they read as [UNK] and score as O.
        var results = await service.RecognizeAsync(
            new EntityTextSegment("s1", "P1", "经办：张三，李四与王五。", 3, 5), new EntityRecognitionOptions(), CancellationToken.None);

        // 张三 scores 0.99 (fail), 李四 0.80 (review), 王五 0.50 (dropped).
        Assert.Equal(2, results.Count);
        Assert.Equal(("PER", "张三", 3, 5, 3, 5, "Fail", ""), (results[0].EntityType, results[0].EntityText, results[0].SourceStart, results[0].SourceEnd, results[0].WordRangeStart, results[0].WordRangeEnd, results[0].Decision, results[0].ReviewReason));
        // Worked score: the softmax of [0, 6, 0] gives B-PER e^6/(e^6+2) ≈ 0.995; the same
        // calculation gives ≈ 0.80 for 2.1 and ≈ 0.50 for 0.7, which puts 李四 in review and drops
        // 王五.
        Assert.True(results[0].Confidence > 0.99);
        Assert.Equal(("李四", 6, 8, "Review"), (results[1].EntityText, results[1].SourceStart, results[1].SourceEnd, results[1].Decision));
        Assert.NotEmpty(results[1].ReviewReason);
    }

    [Fact]
    public async Task SpanAcrossWindowsComesBackOnce()
    {
        await using var service = await CreateServiceAsync();

        // Windows of 4 tokens by step 2: 张 (token 3) ends the first window, 三 (token 4) starts the third.
        var results = await service.RecognizeAsync(
            new EntityTextSegment("s1", "P1", "经办人张三签字确认", 0, 0), new EntityRecognitionOptions(4, 2), CancellationToken.None);

        var span = Assert.Single(results);
        Assert.Equal(("张三", 3, 5), (span.EntityText, span.SourceStart, span.SourceEnd));
    }

    [Fact]
    public async Task RefusesToRecognizeBeforeInitialization()
    {
        await using var service = new OnnxEntityRecognitionService();

        // An empty folder has no model files, so InitializeAsync throws; the service then stays
        // uninitialized, and RecognizeAsync must throw InvalidOperationException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.InitializeAsync(_directory, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RecognizeAsync(
            new EntityTextSegment("s1", "P1", "张三", 0, 0), new EntityRecognitionOptions(), CancellationToken.None));
    }

    private async Task<OnnxEntityRecognitionService> CreateServiceAsync()
    {
        // Per-token logits for the labels O, B-PER, I-PER; the model ignores context.
        (string Token, float[] Logits)[] vocabulary =
        [
            ("[PAD]", [6, 0, 0]), ("[UNK]", [6, 0, 0]), ("[CLS]", [6, 0, 0]), ("[SEP]", [6, 0, 0]), ("[MASK]", [6, 0, 0]),
            ("张", [0, 6, 0]), ("三", [0, 0, 6]), ("李", [0, 2.1f, 0]), ("四", [0, 0, 2.1f]), ("王", [0, 0.7f, 0]), ("五", [0, 0, 0.7f]),
        ];
        File.WriteAllLines(Path.Combine(_directory, "vocab.txt"), vocabulary.Select(entry => entry.Token));
        File.WriteAllLines(Path.Combine(_directory, "labels.txt"), ["O", "B-PER", "I-PER"]);
        // The logits are flattened row by row into vocabulary.Length rows of 3 label scores each.
        File.WriteAllBytes(Path.Combine(_directory, "model.onnx"), BuildGatherModel(vocabulary.Length, 3, vocabulary.SelectMany(entry => entry.Logits).ToArray()));
        var service = new OnnxEntityRecognitionService();
        await service.InitializeAsync(_directory, CancellationToken.None);
        return service;
    }

    /// <summary>
    /// ONNX ModelProto in protobuf wire format: logits = Gather(table[vocabulary x labels], input_ids).
    /// </summary>
    private static byte[] BuildGatherModel(int vocabularySize, int labelCount, float[] table)
    {
        // The messages are built innermost first: the table tensor, then the Gather node reading
        // table and input_ids into logits, then the graph with its input and output, then the
        // model.
        byte[] tensor = [.. Field(1, vocabularySize), .. Field(1, labelCount), .. Field(2, 1), .. Field(8, "table"),
            .. Field(9, table.SelectMany(BitConverter.GetBytes).ToArray())];
        byte[] node = [.. Field(1, "table"), .. Field(1, "input_ids"), .. Field(2, "logits"), .. Field(4, "Gather")];
        // The element type sits three messages deep under the value name.
        static byte[] ValueInfo(string name, int elementType) => [.. Field(1, name), .. Field(2, Field(1, Field(1, elementType)))];
        byte[] graph = [.. Field(1, node), .. Field(2, "g"), .. Field(5, tensor), .. Field(11, ValueInfo("input_ids", 7)), .. Field(12, ValueInfo("logits", 1))];
        return [.. Field(1, 8), .. Field(7, graph), .. Field(8, Field(2, 13))];
    }

    /// <summary>
    /// A varint field's key is the field number shifted left by 3 with wire type 0, so Field(1, 3)
    /// gives the bytes 0x08 0x03.
    /// </summary>
    private static byte[] Field(int number, long value) => [.. Varint((ulong)number << 3), .. Varint((ulong)value)];

    private static byte[] Field(int number, string value) => Field(number, Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// A length-delimited field uses wire type 2, followed by the payload length and the payload;
    /// Field(2, "g") gives 0x12 0x01 0x67.
    /// </summary>
    private static byte[] Field(int number, byte[] payload) => [.. Varint((ulong)number << 3 | 2), .. Varint((ulong)payload.Length), .. payload];

    /// <summary>
    /// Writes 7 bits per byte, low bits first, and sets the high bit on every byte except the last;
    /// 300 becomes 0xAC 0x02.
    /// </summary>
    private static byte[] Varint(ulong value)
    {
        var bytes = new List<byte>();
        for (; value >= 0x80; value >>= 7) bytes.Add((byte)(value | 0x80));
        bytes.Add((byte)value);
        return [.. bytes];
    }
}
