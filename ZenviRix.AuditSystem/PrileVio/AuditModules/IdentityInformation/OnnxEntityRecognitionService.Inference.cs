using System.Text;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.ML.Tokenizers;

namespace PrileVio.AuditModules.IdentityInformation;

/// <summary>
/// BERT token classification. The model directory holds model.onnx (int64 [batch, sequence]
/// inputs input_ids and, where the model declares them, attention_mask and token_type_ids; the
/// first output is the logits [batch, sequence, labels]), vocab.txt (the WordPiece vocabulary, one
/// token a line) and labels.txt (one BIO label a line in logit order, e.g. O, B-PER, I-PER).
/// </summary>
public sealed partial class OnnxEntityRecognitionService
{
    private InferenceSession? _session;
    private BertTokenizer? _tokenizer;
    private string[] _labels = [];

    public Task InitializeAsync(string modelDirectory, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            string modelPath = RequireFile(modelDirectory, "model.onnx");
            string vocabularyPath = RequireFile(modelDirectory, "vocab.txt");
            string labelsPath = RequireFile(modelDirectory, "labels.txt");
            string[] labels = File.ReadAllLines(labelsPath).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
            BertTokenizer tokenizer = BertTokenizer.Create(vocabularyPath);
            cancellationToken.ThrowIfCancellationRequested();
            var session = new InferenceSession(modelPath);
            _session?.Dispose();
            (_session, _tokenizer, _labels) = (session, tokenizer, labels);
        }, cancellationToken);
    }

    public Task<IReadOnlyList<EntityRecognitionResult>> RecognizeAsync(
        EntityTextSegment segment,
        EntityRecognitionOptions options,
        CancellationToken cancellationToken)
    {
        InferenceSession session = _session ?? throw new InvalidOperationException("实体识别模型尚未初始化，请先调用 InitializeAsync。");
        BertTokenizer tokenizer = _tokenizer!;
        string[] labels = _labels;
        return Task.Run<IReadOnlyList<EntityRecognitionResult>>(() =>
        {
            var tokens = Tokenize(tokenizer, segment.Text);
            int count = tokens.Count;
            var probabilities = new float[count][];
            var margins = Enumerable.Repeat(-1, count).ToArray();
            int step = Math.Max(1, options.EffectiveMaxTokens - options.OverlapTokens);
            // Windows overlap; each token keeps the scores of the window where it lies farthest
            // from an edge, so a span across two windows is decoded once from the merged scores.
            for (int start = 0; start < count; start += step)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int length = Math.Min(options.EffectiveMaxTokens, count - start);
                float[][] window = RunWindow(session, tokenizer, tokens, start, length);
                for (int i = 0; i < length; i++)
                {
                    int margin = Math.Min(i, length - 1 - i);
                    if (margin > margins[start + i]) (margins[start + i], probabilities[start + i]) = (margin, window[i]);
                }
                if (start + length >= count) break;
            }
            return DecodeSpans(segment, options, tokens, probabilities, labels);
        }, cancellationToken);
    }

    private static string RequireFile(string directory, string fileName)
    {
        string path = Path.Combine(directory, fileName);
        return File.Exists(path) ? path : throw new FileNotFoundException($"实体识别模型目录缺少文件 {fileName}。", path);
    }

    /// <summary>
    /// Normalizes character by character (lower case, CJK spacing, control removal) so that each
    /// normalized character maps back to its source character, then tokenizes the normalized text.
    /// </summary>
    private static List<(int Id, int Start, int End)> Tokenize(BertTokenizer tokenizer, string text)
    {
        var normalized = new StringBuilder();
        var sourceStart = new List<int>();
        var sourceEnd = new List<int>();
        for (int index = 0; index < text.Length;)
        {
            int length = char.IsSurrogatePair(text, index) ? 2 : 1;
            string piece = text.Substring(index, length);
            foreach (char character in tokenizer.Normalizer?.Normalize(piece) ?? piece)
            {
                normalized.Append(character);
                sourceStart.Add(index);
                sourceEnd.Add(index + length);
            }
            index += length;
        }
        return tokenizer.EncodeToTokens(normalized.ToString(), out _, considerNormalization: false)
            .Select(token => (token.Id, sourceStart[token.Offset.Start.Value], sourceEnd[token.Offset.End.Value - 1]))
            .ToList();
    }

    /// <summary>
    /// Runs [CLS] window [SEP] and returns the softmax label probabilities of the window tokens.
    /// </summary>
    private static float[][] RunWindow(InferenceSession session, BertTokenizer tokenizer, List<(int Id, int Start, int End)> tokens, int start, int length)
    {
        long[] ids = [tokenizer.ClassificationTokenId, .. tokens.Skip(start).Take(length).Select(token => (long)token.Id), tokenizer.SeparatorTokenId];
        var inputs = session.InputMetadata.Keys.Select(name => NamedOnnxValue.CreateFromTensor(name, new DenseTensor<long>(
            name == "input_ids" ? ids : Enumerable.Repeat(name == "attention_mask" ? 1L : 0L, ids.Length).ToArray(),
            [1, ids.Length]))).ToList();
        using var outputs = session.Run(inputs);
        Tensor<float> logits = outputs[0].AsTensor<float>();
        var result = new float[length][];
        for (int i = 0; i < length; i++)
        {
            var scores = new float[logits.Dimensions[2]];
            for (int label = 0; label < scores.Length; label++) scores[label] = logits[0, i + 1, label];
            float maximum = scores.Max();
            double sum = scores.Sum(score => Math.Exp(score - maximum));
            result[i] = scores.Select(score => (float)(Math.Exp(score - maximum) / sum)).ToArray();
        }
        return result;
    }

    /// <summary>
    /// Joins B-X / I-X runs into spans (an I-X without an open X span starts one) whose confidence
    /// is the mean probability of their tokens' labels.
    /// </summary>
    private static List<EntityRecognitionResult> DecodeSpans(
        EntityTextSegment segment,
        EntityRecognitionOptions options,
        List<(int Id, int Start, int End)> tokens,
        float[][] probabilities,
        string[] labels)
    {
        var results = new List<EntityRecognitionResult>();
        string? type = null;
        int first = 0;
        double sum = 0;
        for (int i = 0; i <= tokens.Count; i++)
        {
            string label = "O";
            float probability = 0;
            if (i < tokens.Count)
            {
                float[] scores = probabilities[i];
                int best = Array.IndexOf(scores, scores.Max());
                (label, probability) = (labels[best], scores[best]);
            }
            string? kind = label == "O" ? null : label.StartsWith("B-") || label.StartsWith("I-") ? label[2..] : label;
            if (kind is null || kind != type || label.StartsWith("B-"))
            {
                if (type is not null) AddSpan(results, segment, options, type, tokens[first].Start, tokens[i - 1].End, sum / (i - first));
                (type, first, sum) = (kind, i, 0);
            }
            sum += probability;
        }
        return results;
    }

    private static void AddSpan(
        List<EntityRecognitionResult> results,
        EntityTextSegment segment,
        EntityRecognitionOptions options,
        string type,
        int start,
        int end,
        double confidence)
    {
        if (confidence < options.ReviewMinConfidence) return;
        bool fail = confidence >= options.FailMinConfidence;
        results.Add(new EntityRecognitionResult(
            type,
            segment.Text[start..end],
            confidence,
            start,
            end,
            segment.WordRangeStart,
            segment.WordRangeEnd,
            fail ? "Fail" : "Review",
            fail ? string.Empty : $"模型置信度 {confidence:0.00} 低于判定阈值 {options.FailMinConfidence:0.00}，需人工复核。"));
    }
}
