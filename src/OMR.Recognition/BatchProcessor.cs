/*
 * Processes the pending and failed sheets of one batch. It loads the batch, exam, template
 * project, answer key and scoring policy, then recognizes sheets in parallel, links each to a
 * student by barcode and scores it. Results are streamed to a single writer task that saves them
 * in chunks. Worker threads each own a recognition session and share only the student index, the
 * results queue and the progress counters. The batch is marked Processing before work starts and
 * gets its final status from stored counters once the writer has drained.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OMR.Common;
using OMR.Common.Logging;
using OMR.Core.Entities;
using OMR.Core.Interfaces;
using OMR.Core.Scoring;

namespace OMR.Recognition;

/// <summary>
/// معالج الدفعات: يأخذ أوراق دفعة، يميّز كل ورقة، يطابق الطالب من الباركود ويصحح الإجابات.
///
///   • التمييز متوازٍ، ولكل خيط عامل جلسة تمييز خاصة به.
///   • ScoringEngine خالٍ من الحالة — لا قفل داخله.
///   • الكتابة في قاعدة البيانات تتم في خيط مستقل عبر طابور حجب، على شكل مجموعات من الأوراق
///     عبر SaveRecognitionResults، فيتداخل التمييز مع الكتابة.
/// </summary>
public class BatchProcessor : IBatchProcessor
{
    private readonly IBatchRepository _batches;
    private readonly ISheetRepository _sheets;
    private readonly IExamRepository _exams;
    private readonly ITemplateRepository _templates;
    private readonly IStudentRepository _students;
    private readonly RecognitionService _recognition;
    private readonly ScoringEngine _scoring = new();
    /// <summary>
    /// Serializes auto-registration, so two workers that see the same unknown code insert it only
    /// once.
    /// </summary>
    private readonly object _studentCreateLock = new();

    /// <summary>
    /// عدد الأوراق في كل مجموعة كتابة. الافتراضي: 50.
    /// </summary>
    public int WriteChunkSize { get; set; } = 50;

    /// <inheritdoc />
    public int MaxParallelism { get; set; }

    public BatchProcessor(IBatchRepository batches, ISheetRepository sheets, IExamRepository exams,
        ITemplateRepository templates, IStudentRepository students, RecognitionService recognition)
    {
        _batches = batches;
        _sheets = sheets;
        _exams = exams;
        _templates = templates;
        _students = students;
        _recognition = recognition;
    }

    /// <summary>
    /// Runs the whole batch on a thread-pool thread. A missing batch, exam, template, pattern,
    /// answer key or pending sheet comes back as a failed Result rather than an exception.
    /// </summary>
    public Task<Result<BatchProgress>> ProcessBatchAsync(int batchId, IProgress<BatchProgress>? progress,
        CancellationToken cancellationToken)
    {
        return Task.Run(() => ProcessBatch(batchId, progress, cancellationToken));
    }

    private Result<BatchProgress> ProcessBatch(int batchId, IProgress<BatchProgress>? progress,
        CancellationToken token)
    {
        var sw = Stopwatch.StartNew();

        var batch = _batches.GetById(batchId);
        if (batch == null) return Result.Fail<BatchProgress>("الدفعة غير موجودة.");

        var exam = _exams.GetById(batch.ExamId);
        if (exam == null) return Result.Fail<BatchProgress>("الاختبار المرتبط بالدفعة غير موجود.");

        var template = _templates.GetById(exam.TemplateId);
        if (template == null) return Result.Fail<BatchProgress>("قالب الاختبار غير موجود.");

        var project = JsonHelper.Deserialize<Core.Designer.TemplateProject>(template.ProjectJson);
        if (project == null) return Result.Fail<BatchProgress>("تعذّر قراءة مشروع القالب.");

        // Stays null for external templates. Generated templates need a .omr pattern, and the
        // first one found in the output folder is used.
        string? omrPattern = null;
        if (!project.IsExternal)
        {
            if (!template.IsGenerated || string.IsNullOrEmpty(template.OutputDir))
                return Result.Fail<BatchProgress>(
                    "قالب الاختبار لم يُولَّد بعد. افتح المحرّر وولّد القالب أولاً.");

            omrPattern = Directory.Exists(template.OutputDir)
                ? Directory.GetFiles(template.OutputDir, "*.omr").FirstOrDefault()
                : null;
            if (omrPattern == null)
                return Result.Fail<BatchProgress>("ملف نمط التمييز (.omr) غير موجود. أعد توليد القالب.");
        }

        var answerKey = _exams.GetAnswerKey(exam.Id);
        if (answerKey.Count == 0)
            return Result.Fail<BatchProgress>("لا يوجد مفتاح إجابة لهذا الاختبار. أدخل المفتاح أولاً.");

        var policy = JsonHelper.Deserialize<ScoringPolicy>(exam.ScoringPolicyJson) ?? new ScoringPolicy();
        // Sheets in Error are included, so rerunning a batch retries them. Sheets already scored
        // have other statuses and are skipped.
        var pending = _sheets.GetByBatch(batchId).Where(s =>
            s.Status == SheetStatus.Pending || s.Status == SheetStatus.Error).ToList();

        if (pending.Count == 0)
            return Result.Fail<BatchProgress>("لا توجد أوراق بانتظار المعالجة في هذه الدفعة.");

        // فهرس الطلاب حسب الكود، مشترك بين الخيوط
        var studentsByCode = new ConcurrentDictionary<string, Student>(StringComparer.OrdinalIgnoreCase);
        // Codes are trimmed and compared case-insensitively, and blank codes are not indexed. With
        // duplicate codes the first student kept wins, because TryAdd ignores later ones.
        foreach (var s in _students.GetAll())
        {
            var code = (s.Code ?? string.Empty).Trim();
            if (code.Length > 0) studentsByCode.TryAdd(code, s);
        }

        _batches.UpdateStatus(batchId, BatchStatus.Processing);
        Log.Info("بدء معالجة الدفعة {Batch}: {Count} ورقة، توازي={Dop}",
            batchId, pending.Count, EffectiveParallelism);

        // ـــ خيط الكتابة: يستهلك نتائج الخيوط العاملة ويحفظها على شكل مجموعات ـــ
        var resultsQueue = new BlockingCollection<(Sheet sheet, List<SheetAnswer> answers, Score score)>(500);
        var state = new ProgressState { Total = pending.Count };

        // The only consumer of the bounded queue (capacity 500), so workers block on Add when
        // saving lags. It finishes once CompleteAdding is called and the last partial chunk is
        // flushed.
        var writerTask = Task.Run(() =>
        {
            foreach (var chunk in Chunks(resultsQueue.GetConsumingEnumerable(), WriteChunkSize))
                _sheets.SaveRecognitionResults(chunk);
        });

        // ـــ التمييز المتوازي: لكل خيط جلسة تمييز خاصة ـــ
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = EffectiveParallelism,
            CancellationToken = token,
        };

        try
        {
            // localInit gives each worker its own session, the body reuses it for every sheet that
            // worker takes, and localFinally disposes it. Cancelling the token makes ForEach throw
            // OperationCanceledException, caught below; results already queued are still saved.
            Parallel.ForEach(
                pending,
                options,
                () => _recognition.CreateSession(omrPattern, project),
                (sheet, loopState, session) =>
                {
                    var outcome = ProcessSheet(sheet, session, answerKey, policy, studentsByCode);
                    // Failed sheets are queued too, with null answers and score, so their Error
                    // status reaches the writer.
                    resultsQueue.Add((outcome.sheet, outcome.answers, outcome.score));
                    ReportProgress(progress, state, outcome.sheet, outcome.clean);
                    return session;
                },
                session => session.Dispose());
        }
        catch (OperationCanceledException)
        {
            Log.Warn("أُلغيت معالجة الدفعة {Batch} من قبل المستخدم.", batchId);
        }
        finally
        {
            // إكمال الطابور وانتظار خيط الكتابة
            resultsQueue.CompleteAdding();
            // Waiting without the token ensures everything queued is written before counters are
            // read back, even after cancellation or a worker exception.
            writerTask.Wait(CancellationToken.None);
        }

        // الحالة النهائية للدفعة
        var counters = _sheets.GetCounters(batchId);
        // Cancellation takes precedence. Otherwise the error count read from the repository
        // decides between CompletedWithErrors and Completed.
        var finalStatus = token.IsCancellationRequested
            ? BatchStatus.Cancelled
            : counters.error > 0 ? BatchStatus.CompletedWithErrors : BatchStatus.Completed;
        _batches.UpdateStatus(batchId, finalStatus);

        var result = new BatchProgress
        {
            Total = state.Total, Done = state.Done, Recognized = state.Recognized,
            NeedsReview = state.NeedsReview, Errors = state.Errors,
        };
        Log.Perf("معالجة الدفعة", sw.Elapsed,
            $"Batch={batchId}, أوراق={state.Done}/{state.Total}, مميَّز={state.Recognized}, مراجعة={state.NeedsReview}, أخطاء={state.Errors}");

        // Saved sheets no longer have Pending or Error status, so a later run picks up only the
        // remainder.
        return token.IsCancellationRequested
            ? Result.Fail<BatchProgress>("أُلغيت المعالجة. ما اكتمل تصحيحه محفوظ ويمكن استئناف الباقي لاحقاً.")
            : Result.Ok(result);
    }

    /// <summary>يعالج ورقة واحدة: تمييز، مطابقة الطالب، تصحيح. لا يحفظ نتائج الورقة في قاعدة البيانات.</summary>
    private (Sheet sheet, List<SheetAnswer> answers, Score score, bool clean) ProcessSheet(
        Sheet sheet, IRecognitionSession session, List<AnswerKeyEntry> answerKey, ScoringPolicy policy,
        ConcurrentDictionary<string, Student> studentsByCode)
    {
        // Prefers the processed image and falls back to the original when none was stored.
        var imagePath = string.IsNullOrEmpty(sheet.ImageProcessed) ? sheet.ImageOriginal : sheet.ImageProcessed!;
        var result = session.Recognize(imagePath);

        if (!result.Success)
        {
            sheet.Status = SheetStatus.Error;
            sheet.ErrorMessage = result.ErrorMessage;
            sheet.RecognizedAt = DateTime.Now;
            Log.Recognition(Path.GetFileName(imagePath), "خطأ", 0, result.ErrorMessage);
            return (sheet, null!, null!, false);
        }

        sheet.Barcode = result.Barcode;
        sheet.OcrName = result.OcrName;
        // Cleared so that a sheet being retried does not keep an earlier student link when the new
        // barcode matches nobody.
        sheet.StudentId = null;

        // ـــ مطابقة الطالب من الباركود ـــ
        if (!string.IsNullOrWhiteSpace(result.Barcode))
        {
            var code = ExtractStudentCode(result.Barcode);
            if (code.Length > 0)
            {
                // Unknown codes are registered on the spot. If that fails and the database has no
                // such student either, StudentId stays null.
                if (!studentsByCode.TryGetValue(code, out var matched))
                    matched = RegisterStudentFromBarcode(code, studentsByCode);
                if (matched != null) sheet.StudentId = matched.Id;
            }
        }

        // ـــ الطالب الغائب ـــ
        if (result.IsAbsent)
        {
            // Counts only non-cancelled questions plus the essay maximum. For example, 40 active
            // questions of weight 1 with an essay maximum of 10 give 50, scored 0, with all 40
            // counted blank.
            var absentMax = answerKey.Where(k => !k.IsCancelled).Sum(k => k.Weight) + result.EssayMax;
            var absentScore = new Score
            {
                SheetId = sheet.Id, ExamId = sheet.ExamId,
                RawScore = 0, MaxScore = absentMax, EssayScore = 0, Percentage = 0,
                Grade = "غائب", BlankCount = answerKey.Count(k => !k.IsCancelled),
                FinalizedBy = "النظام", FinalizedAt = DateTime.Now,
            };
            sheet.ConfidenceAvg = 1.0;
            sheet.RawJson = result.RawJson;
            sheet.ErrorMessage = null;
            sheet.RecognizedAt = DateTime.Now;
            // Absent sheets go straight to Recognized and count as clean only when a student was
            // matched.
            sheet.Status = SheetStatus.Recognized;
            Log.Recognition(Path.GetFileName(imagePath), "غائب",
                1.0, $"طالب={sheet.Barcode ?? "?"}");
            return (sheet, new List<SheetAnswer>(), absentScore, sheet.StudentId != null);
        }

        // ـــ تصحيح ـــ
        var scoringResult = _scoring.Score(result.Answers, answerKey, policy);
        var sheetAnswers = scoringResult.Questions.Select(q => new SheetAnswer
        {
            SheetId = sheet.Id,
            QuestionNo = q.QuestionNo,
            MarkedOptions = q.MarkedOptions,
            IsCorrect = q.IsCorrect,
            Confidence = q.Confidence,
            Flagged = q.Flagged,
        }).ToList();

        var totalRaw = scoringResult.RawScore + result.EssayScore;
        var totalMax = scoringResult.MaxScore + result.EssayMax;
        // Essay marks are added to both the raw score and the maximum before the percentage is
        // taken. A zero maximum yields 0 instead of a division by zero.
        var pct = totalMax > 0 ? Math.Round(totalRaw / totalMax * 100.0, 2) : 0;

        var score = new Score
        {
            SheetId = sheet.Id, ExamId = sheet.ExamId,
            RawScore = totalRaw, MaxScore = totalMax, EssayScore = result.EssayScore,
            Percentage = pct,
            Grade = ScoringEngine.ResolveGrade(pct, policy.GradeBoundaries),
            CorrectCount = scoringResult.CorrectCount, WrongCount = scoringResult.WrongCount,
            BlankCount = scoringResult.BlankCount, MultiCount = scoringResult.MultiCount,
            FinalizedBy = "النظام", FinalizedAt = DateTime.Now,
        };

        sheet.ConfidenceAvg = result.AverageConfidence;
        sheet.RawJson = result.RawJson;
        sheet.ErrorMessage = null;
        sheet.RecognizedAt = DateTime.Now;
        // Scored sheets always go to NeedsReview. The clean flag below only changes how they are
        // counted and logged.
        sheet.Status = SheetStatus.NeedsReview;

        var clean = !scoringResult.NeedsReview && scoringResult.BlankCount == 0
                    && scoringResult.MultiCount == 0 && sheet.StudentId != null;
        Log.Recognition(Path.GetFileName(imagePath), clean ? "بانتظار الاعتماد" : "بملاحظات",
            result.AverageConfidence, $"طالب={sheet.Barcode ?? "?"}, درجة={score.RawScore}/{score.MaxScore}");

        return (sheet, sheetAnswers, score, clean);
    }

    /// <summary>
    /// يسجّل طالباً جديداً تلقائياً من قيمة الباركود عندما لا يُعثَر عليه في الفهرس.
    /// محمي بقفل حتى لا تسجّل عدة خيوط الطالب نفسه في وقت واحد.
    /// </summary>
    private Student? RegisterStudentFromBarcode(string code, ConcurrentDictionary<string, Student> studentsByCode)
    {
        lock (_studentCreateLock)
        {
            // فحص ثانٍ داخل القفل — ربما سجّله خيط آخر قبلنا.
            if (studentsByCode.TryGetValue(code, out var existing)) return existing;

            // If Insert throws, the code is looked up in the database and cached when found. A
            // null return leaves the sheet without a student.
            try
            {
                var student = new Student { Code = code, Name = code };
                student.Id = _students.Insert(student);
                studentsByCode.TryAdd(code, student);
                Log.Info("سُجّل طالب جديد تلقائياً من الباركود: {Code}", code);
                return student;
            }
            catch (Exception ex)
            {
                Log.Warn("تعذّر تسجيل الطالب {Code} تلقائياً: {Error}", code, ex.Message);
                var byDb = _students.GetByCode(code);
                if (byDb != null)
                    studentsByCode.TryAdd(code, byDb);
                return byDb;
            }
        }
    }

    /// <summary>
    /// يستخرج الكود الجامعي من قيمة الباركود: الجزء بعد آخر ':' إن وُجد، وإلا القيمة كاملة.
    /// </summary>
    public static string ExtractStudentCode(string barcode)
    {
        // For example, " U:ABC: 12345 " gives "12345" and "12345" stays as is. A trailing colon
        // gives an empty string, which ProcessSheet ignores.
        var trimmed = barcode.Trim();
        var separator = trimmed.LastIndexOf(':');
        return separator < 0 ? trimmed : trimmed.Substring(separator + 1).Trim();
    }

    // ـــ أدوات ـــ

    private int EffectiveParallelism => MaxParallelism <= 0 ? Environment.ProcessorCount : MaxParallelism;

    /// <summary>
    /// Workers report concurrently, so the counters are bumped with Interlocked. The snapshot's
    /// fields are read one at a time and may include other workers' updates made in between.
    /// </summary>
    private static void ReportProgress(IProgress<BatchProgress>? progress, ProgressState state, Sheet sheet, bool clean)
    {
        Interlocked.Increment(ref state.Done);
        if (sheet.Status == SheetStatus.Error)
            Interlocked.Increment(ref state.Errors);
        else if (clean)
            Interlocked.Increment(ref state.Recognized);
        else
            Interlocked.Increment(ref state.NeedsReview);

        progress?.Report(new BatchProgress
        {
            Total = state.Total,
            Done = Volatile.Read(ref state.Done),
            Recognized = Volatile.Read(ref state.Recognized),
            NeedsReview = Volatile.Read(ref state.NeedsReview),
            Errors = Volatile.Read(ref state.Errors),
            CurrentImage = Path.GetFileName(sheet.ImageOriginal),
        });
    }

    /// <summary>
    /// Yields lists of exactly size items and then one shorter remainder. For example, 120 results
    /// with size 50 give 50, 50 and 20. A fresh list follows each yield because the consumer keeps
    /// the one it received.
    /// </summary>
    private static IEnumerable<List<T>> Chunks<T>(IEnumerable<T> source, int size)
    {
        var chunk = new List<T>(size);
        foreach (var item in source)
        {
            chunk.Add(item);
            if (chunk.Count == size)
            {
                yield return chunk;
                chunk = new List<T>(size);
            }
        }
        if (chunk.Count > 0) yield return chunk;
    }

    /// <summary>
    /// Counters are fields rather than properties so they can be passed by ref to Interlocked and
    /// Volatile.
    /// </summary>
    private sealed class ProgressState
    {
        public int Total;
        public int Done;
        public int Recognized;
        public int NeedsReview;
        public int Errors;
    }
}
