/*
 * Turns an Excel workbook into a tree of records (header, wells, stages, priced positions and
 * position-per-stage quantities), stores that tree, links it to an object, deletes it again, and
 * computes costs from it. AddOrBindNarZakaz is the entry point: it hashes the file bytes, reuses a
 * stored header with the same hash or else calls ParseNarZakaz and then InsertNarZakaz, and
 * finally rebinds the object's link and removes headers no object references any more.
 * ParseNarZakaz checks each parsed well by comparing the sheet's own totals with the sums from
 * GetNzWellServiceCost. The cost methods come in pairs: in-memory versions work on one well's
 * arrays, and IQueryable versions are translated by LinqToDB into SQL over all stored wells.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Crs.Db;
using Crs.Db.Integration.Velnenix;
using LinqToDB;
using NLog;
using NPOI.SS.Util;
using NPOI.SS.UserModel;
using CodeJam;

namespace crs.Helpers
{
    /// <summary>
    /// Stateless extension and helper methods; the only static state is the logger and the constant
    /// patterns and stage names.
    /// </summary>
    public static class NzHelper
    {
        /// <summary>
        /// NLog logger named after this class; parse and open failures are written here and flushed
        /// before the exception propagates.
        /// </summary>
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// SQL LIKE patterns use % as the wildcard.
        /// </summary>
        public const string NzSqlLikeВмр = "%ВМР%";
        public const string NzSqlLikeБурение = "%бурени%";
        public const string NzSqlLikeОсвоение = "%освоени%";

        /// <summary>
        /// The same patterns with * wildcards, for CrsVbLike; NzVbLikeВмр is used below to choose
        /// the default service name of a complex.
        /// </summary>
        public const string NzVbLikeВмр = "*ВМР*";
        public const string NzVbLikeБурение = "*бурени*";
        public const string NzVbLikeОсвоение = "*освоени*";

        /// <summary>
        /// Stage header texts from the sheet. UpdateStageKind compares with ==, so a header only
        /// matches if it is exactly equal, including case, spaces and the abbreviated spelling.
        /// </summary>
        public const string NzНаправление = "Направление";
        public const string NzТехническая = "Техническая колонна";
        public const string NzЭксплуатационная = "Эксплуат-ая колонна";
        public const string NzКондуктор = "Кондуктор";
        public const string NzХвостовик = "Хвостовик";
        public const string NzПилотныйСтвол = "Пилотный ствол";

        /// <summary>
        /// Further * wildcard patterns for matching complex or service names with CrsVbLike.
        /// </summary>
        public const string NzVbLikeБуровойПодрядчик = "*буровой подр*";
        public const string NzVbLikeПодрядчикПоБурению = "*подрядчик по бурен*";
        public const string NzVbLikeННБ = "*ННБ*";
        public const string NzVbLikeДолота = "*долот*";
        public const string NzVbLikeРаствор = "*раствор*";
        public const string NzVbLikeЦементирование = "*цем*";
        public const string NzVbLikeСупервайзинг = "*супер*";
        public const string NzVbLikeМатериал = "*матер*";
        public const string NzVbLikeГТИ = "*ГТИ*";
        public const string NzVbLikeГИС = "*ГИС*";
        public const string NzVbLikeПерфорация = "*перфор*";
        public const string NzVbLikeКРС = "*КРС*";
        public const string NzVbLikeГРП = "*ГРП*";
        public const string NzVbLikeГНКТ = "*ГНКТ*";
        public const string NzVbLikeГлушение = "*глушен*";
        public const string NzVbLikeВырезкаОкна = "*вырезка окна*";

        /// <summary>
        /// MD5 of the whole buffer, turned into a string by CrsDataHelper. A new MD5 instance is
        /// created and disposed on each call. AddOrBindNarZakaz and ParseNarZakaz both hash the
        /// full file bytes, so the stored hashValue can be looked up again.
        /// </summary>
        public static string ComputeHashAsString(byte[] buffer)
        {
            using (var md5 = MD5.Create())
                return CrsDataHelper.ComputeHashAsString(md5, buffer);
        }

        /// <summary>
        /// Тип этапа устанавливается автоматически
        /// </summary>
        /// <param name="nzStage"></param>
        public static void UpdateStageKind(this TblNarZakazStage nzStage)
        {
            // Names that match none of the six constants leave uidStageKind as it was; for a
            // freshly created stage that is its default value.
            if (nzStage.stageName == NzНаправление)
                nzStage.uidStageKind = ref_stage_kind.StageNapravlenie;
            else if (nzStage.stageName == NzТехническая)
                nzStage.uidStageKind = ref_stage_kind.Stage1CasingString;
            else if (nzStage.stageName == NzКондуктор)
                nzStage.uidStageKind = ref_stage_kind.StageConductor;
            else if (nzStage.stageName == NzПилотныйСтвол)
                nzStage.uidStageKind = ref_stage_kind.StagePilot;
            else if (nzStage.stageName == NzХвостовик)
                nzStage.uidStageKind = ref_stage_kind.StageHvostovik;
            else if (nzStage.stageName == NzЭксплуатационная)
                nzStage.uidStageKind = ref_stage_kind.StageExploatation;
        }
        /// <summary>
        /// Does not open a transaction itself; AddOrBindNarZakaz wraps it in one. Rows go in
        /// parent-first order: header, wells, positions, stages, and last the position-to-stage
        /// links, which refer to both a position and a stage.
        /// </summary>
        public static void InsertNarZakaz(IDataContext ctx, TblNarZakaz nzData, IIdentity identity)
        {
            // Each row gets its own DateTime.Now from InitNew, so timestamps within one save can
            // differ slightly.
            TblBaseHelper.InitNew(nzData, DateTime.Now, identity);
            ctx.Insert(nzData);

            foreach (var nzWell in nzData.Wells)
            {
                TblBaseHelper.InitNew(nzWell, DateTime.Now, identity);
                ctx.Insert(nzWell);
            }

            // Positions, stages and links are flattened across all wells; each row already carries
            // its well's dbid, set during parsing.
            foreach (var nzPosition in nzData.Wells.SelectMany(f => f.Positions))
            {
                TblBaseHelper.InitNew(nzPosition, DateTime.Now, identity);
                ctx.Insert(nzPosition);
            }

            foreach (var nzStage in nzData.Wells.SelectMany(f => f.Stages))
            {
                TblBaseHelper.InitNew(nzStage, DateTime.Now, identity);
                ctx.Insert(nzStage);
            }

            // Inserted last because every link refers to a position and a stage, which must
            // already exist.
            foreach (var nzPosition2Stage in nzData.Wells.SelectMany(f => f.PositionsInStages))
            {
                TblBaseHelper.InitNew(nzPosition2Stage, DateTime.Now, identity);
                ctx.Insert(nzPosition2Stage);
            }
        }
        /// <summary>
        /// Reads the whole file into memory and parses it; the file name is stored as given, path
        /// included.
        /// </summary>
        public static TblNarZakaz ParseNarZakaz(bool isOrenburgWell, string fileName)
        {
            // Position is set to 0 so the workbook reader starts at the beginning of the stream.
            var inputStream = new MemoryStream(File.ReadAllBytes(fileName)) { Position = 0 };
            return ParseNarZakaz(isOrenburgWell, fileName, inputStream);
        }
        /// <summary>
        /// Builds the whole tree in memory without touching the database. Sheets before the one
        /// named exactly ТЭП, that sheet itself and hidden sheets are ignored. If no sheet has that
        /// name, every sheet is skipped and Wells comes back empty.
        /// </summary>
        private static TblNarZakaz ParseNarZakaz(bool isOrenburgWell, string fileName, MemoryStream inputStream)
        {
            // Opened outside the try, so an unreadable workbook surfaces only as the
            // InvalidDataException from OpenWorkbook.
            var workbook = OpenWorkbook(inputStream);
            try
            {
                // MemoryStream.ToArray returns the full contents whatever the current position, so
                // this hash matches the one AddOrBindNarZakaz computes from the same bytes.
                var strHash = ComputeHashAsString(inputStream.ToArray());

                var nzData = new TblNarZakaz
                {
                    dbid = Guid.NewGuid(),
                    fileName = fileName,
                    fileBytes = inputStream.ToArray(),
                    hashValue = strHash
                };

                // Walks sheet indexes from 0 while below NumberOfSheets and takes the first sheet
                // whose name matches the title pattern; null if there is none.
                var titulSheet = EnumerableHelper.Generate(0, i => i < workbook.NumberOfSheets, i => i + 1, workbook.GetSheetAt)
                    .Where(f => f != null)
                    .Where(f => CrsHelper.CrsVbLike(f.SheetName, "*титул*"))
                    .FirstOrDefault();

                // 0 means "not found": FirstOrDefault yields 0 when no row matches, and a match on
                // row 0 is treated the same way.
                var firstWell = 0;
                var lastWell = 0;

                if (titulSheet != null)
                {
                    // Collects each non-empty text in column B (index 1) of the title sheet with
                    // its zero-based row index; missing rows and blank cells are dropped.
                    var tsHeaders = EnumerableHelper.Generate(0, i => i <= titulSheet.LastRowNum, i => i + 1,
                            iRow =>
                            {
                                var row = titulSheet.GetRow(iRow);

                                return row == null ? null : new { i = iRow, value = row.GetStringCellValue(1) };
                            }).Where(f => f != null)
                                 .Where(f => !string.IsNullOrWhiteSpace(f.value))
                                 .ToArray();

                    // The first row whose text starts with 1 and matches the first-object pattern,
                    // and the first row matching the last-object pattern. Sheets are mapped to
                    // title rows from these two anchors.
                    firstWell = tsHeaders.Where(f => CrsHelper.CrsVbLike(f.value, "1*перв*")).Select(f => f.i).FirstOrDefault();
                    lastWell = tsHeaders.Where(f => CrsHelper.CrsVbLike(f.value, "*посл*")).Select(f => f.i).FirstOrDefault();
                }

                // One entry per sheet that passes the E5 checks; set on nzData only after every
                // sheet has been parsed.
                var tblWells = new List<TblNarZakazWell>();
                var beforeTepSheet = true;

                for (var i = 0; i < workbook.NumberOfSheets; i++)
                {
                    var sheet = workbook.GetSheetAt(i);

                    if (sheet == null)
                        continue;

                    // The ТЭП sheet works as a divider: from here on, visible sheets are read as
                    // well sheets.
                    if (beforeTepSheet && sheet.SheetName == "ТЭП")
                    {
                        beforeTepSheet = false;
                        continue;
                    }

                    if (beforeTepSheet || workbook.IsSheetHidden(i))
                        continue;

                    try
                    {
                        // Built once per sheet; used below to tell section header rows, whose
                        // column C is merged across a single row, from ordinary rows.
                        var mergedRanges = EnumerableHelper.Generate(0, j => j < sheet.NumMergedRegions,
                                j => j + 1, j => sheet.GetMergedRegion(j))
                            .OrderBy(k => k.FirstColumn)
                            .ThenBy(k => k.FirstRow)
                            .ToArray();

                        // E5 holds the sheet total. A missing, empty or zero E5 means the sheet is
                        // not a well and is skipped.
                        var tmpCell = sheet.GetCell("E5");

                        if (tmpCell == null)
                            continue;

                        if (string.IsNullOrEmpty(tmpCell.ToString()))
                            continue;

                        if (tmpCell.NumericCellValue.IsZero(0d))
                            continue;

                        // The five cell totals (E5 to E13) are stored as read and are used later
                        // to check the parsed positions.
                        var well = new TblNarZakazWell
                        {
                            dbid = Guid.NewGuid(),
                            uidNarZakaz = nzData.dbid,
                            sheetName = sheet.SheetName,
                            sheetVmrCost = sheet.GetNumericCellValue("E7"),
                            sheetDrillingCost = sheet.GetNumericCellValue("E9"),
                            sheetExplorationCost = sheet.GetNumericCellValue("E11"),
                            sheetMaterialCost = sheet.GetNumericCellValue("E13"),
                            sheetTotalCost = sheet.GetNumericCellValue("E5")
                        };

                        tblWells.Add(well);

                        // Running sums of column X, keyed by (complex, service), filled while rows
                        // are read; compared later with costs computed from positions.
                        var complexCosts = new Dictionary<Tuple<string, string>, double>();

                        // For wells flagged with isOrenburgWell the title sheet is not used, and
                        // only the well type is read from D7 of the well's own sheet.
                        if (!isOrenburgWell)
                        {
                            // Without a title sheet or a first-object row, the offset, type and
                            // other title fields stay unset.
                            if (titulSheet != null && firstWell != 0)
                            {
                                // Example: firstWell = 10 and sheet name "4" give row 10 + 4 - 1 =
                                // 13. Names matching neither pattern must parse as integers;
                                // otherwise int.Parse throws and the error is reported for this
                                // sheet.
                                var titulRow =
                                    well.sheetName.CrsVbLike("*перв*") ? firstWell :
                                        well.sheetName.CrsVbLike("*посл*") ? lastWell :
                                            firstWell + int.Parse(well.sheetName) - 1;
                                //1 - 1, 5 -2, 6 - 3 и т.д.
                                //10 - титульная строка первого объекта

                                var titulSheetRow = titulSheet.GetRow(titulRow);

                                // A title row index past the sheet's used rows returns null, and
                                // all title fields are then left unset.
                                if (titulSheetRow != null)
                                {
                                    // Column E holds the offset range. "<500" gives min 0 and max
                                    // 500, ">1200" gives only min 1200, "500-1000" gives 500 and
                                    // 1000.
                                    var wellOffset = titulSheetRow.GetStringCellValue(4);

                                    if (!string.IsNullOrWhiteSpace(wellOffset))
                                    {
                                        wellOffset = wellOffset.Trim();

                                        // A number after < or > that does not parse leaves that
                                        // bound unset and raises no error.
                                        if (wellOffset.StartsWith("<"))
                                        {
                                            well.sheetMinOffset = 0;

                                            if (double.TryParse(wellOffset.Substring(1).Trim(), out var o))
                                                well.sheetMaxOffset = o;
                                        }
                                        else if (wellOffset.StartsWith(">"))
                                        {
                                            if (double.TryParse(wellOffset.Substring(1).Trim(), out var o))
                                                well.sheetMinOffset = o;
                                        }
                                        else
                                        {
                                            // Text without a dash throws at parts[1] after min is
                                            // already set; the exception is logged and parsing
                                            // goes on, so only min is kept.
                                            try
                                            {
                                                var parts = wellOffset.Split('-');
                                                well.sheetMinOffset = double.Parse(parts[0].Trim());
                                                well.sheetMaxOffset = double.Parse(parts[1].Trim());
                                            }
                                            catch (Exception ex)
                                            {
                                                CrsHelper.WriteException(Log, ex);
                                            }
                                        }
                                    }

                                    well.sheetWellType = titulSheetRow.GetStringCellValue(2);
                                    well.sheetGeoTarget = titulSheetRow.GetStringCellValue(3);
                                    well.sheetPilot = titulSheetRow.GetStringCellValue(5);
                                    well.sheetGrpCount = titulSheetRow.GetStringCellValue(7);
                                    well.sheetCasingCount = titulSheetRow.GetStringCellValue(8);
                                    well.sheetRemark = titulSheetRow.GetStringCellValue(9);
                                }
                            }
                        }
                        else
                        {
                            well.sheetWellType = sheet.GetStringCellValue("D7");
                        }

                        var tblStages = new List<TblNarZakazStage>();
                        // CellRangeAddress is zero-based, so H15 is row 14, column 7. Stage
                        // headers are expected in a region that is merged horizontally from H15.
                        var stCellRange = CellRangeAddress.ValueOf("H15");
                        var stagesByColumn = new Dictionary<int, TblNarZakazStage>();

                        // Only the first merged region that starts exactly at H15 is used; if
                        // there is none, the well has no stages and no position gets stage
                        // quantities.
                        for (var j = 0; j < sheet.NumMergedRegions; j++)
                        {
                            var mergedRegion = sheet.GetMergedRegion(j);

                            if (stCellRange.FirstRow != mergedRegion.FirstRow ||
                                stCellRange.FirstColumn != mergedRegion.FirstColumn)
                                continue;

                            // Stage names are on the row below the merged header, one per column
                            // of the region. Example: a merge over H15:J15 gives three stages
                            // named from H16, I16 and J16.
                            var hStRow = sheet.GetRow(stCellRange.FirstRow + 1);

                            for (var k = mergedRegion.FirstColumn; k <= mergedRegion.LastColumn; k++)
                            {
                                var stage = new TblNarZakazStage
                                {
                                    dbid = Guid.NewGuid(),
                                    uidNarZakazWell = well.dbid,
                                    stageName = hStRow.GetStringCellValue(k)
                                };

                                stage.UpdateStageKind();

                                tblStages.Add(stage);
                                // Maps the sheet column to its stage so each position row can read
                                // its quantity for that stage from the same column.
                                stagesByColumn.Add(k, stage);
                            }

                            break;
                        }

                        well.Stages = tblStages.ToArray();

                        // Positions and links are collected per well and set on the well after all
                        // rows are read.
                        var tblPositions = new List<TblNarZakazPosition>();
                        var tblPositions2Stages = new List<TblNarZakazPosition2Stage>();

                        // These three values carry over from row to row: a complex header sets the
                        // complex, a service header sets the service, and a description is kept
                        // until a non-empty one replaces it.
                        string posComplexName = null;
                        string posServiceName = null;
                        string posServiceDescription = null;

                        // Data starts at zero-based row 16 (Excel row 17). The first missing row
                        // ends the sheet, even if rows after it exist.
                        for (var iRow = 16; iRow <= sheet.LastRowNum; iRow++)
                        {
                            var row = sheet.GetRow(iRow);

                            if (row == null)
                                break;

                            // A section header is a row whose column C (index 2) starts a merged
                            // region of exactly one row.
                            var hasMergedRegion = mergedRanges.Any(f => f.FirstRow == f.LastRow
                                                        && f.FirstColumn == 2
                                                        && f.FirstRow == iRow);

                            var actComplexName = (row.GetStringCellValue(2) ?? "").Trim();

                            // Complex headers start with a digit and a dot, for example "2.
                            // Бурение", which gives "Бурение". The name is the part after the
                            // first dot.
                            if (hasMergedRegion && !string.IsNullOrWhiteSpace(actComplexName) && char.IsDigit(actComplexName[0]))
                            {
                                //новый комплекс работ
                                posComplexName = actComplexName.Split('.').Select(f => f.Trim()).ToArray()[1];

                                // If the next row is the "Описание работ/услуг" caption, the
                                // service name is set from the complex pattern and the caption row
                                // is skipped. If neither pattern matches, the service name from
                                // the previous section is kept.
                                actComplexName = (sheet.GetRow(iRow + 1).GetStringCellValue(3) ?? "");

                                if (actComplexName.StartsWith("Описание работ/услуг", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    if (posComplexName.CrsVbLike(NzVbLikeВмр))
                                        posServiceName = "Подрядчик по ВМР";
                                    else if (posComplexName.CrsVbLike("*буре*"))
                                        posServiceName = "Подрядчик по бурению";

                                    iRow += 1;
                                }
                            }
                            else if (hasMergedRegion && !string.IsNullOrWhiteSpace(actComplexName) && !char.IsDigit(actComplexName[0]))
                            {
                                //высота подвеса колонны хвостовика
                                posServiceName = actComplexName.TrimEnd(':');
                            }
                            else
                            {
                                // Rows before the first complex header are ignored.
                                if (posComplexName == null)
                                    continue;

                                var actServicePosition = row.GetStringCellValue(3);

                                // Skips rows with no text in column D, repeated caption rows and
                                // rows with no cell in column C.
                                if (string.IsNullOrWhiteSpace(actServicePosition) ||
                                        actServicePosition.StartsWith("Описание работ/услуг", StringComparison.InvariantCultureIgnoreCase) ||
                                            row.GetCell(2) == null)
                                    continue;

                                // A description of "0" or blank keeps the previous description, so
                                // rows below one description share it.
                                var newServiceDescription = row.GetStringCellValue(2);

                                if (!string.IsNullOrWhiteSpace(row.GetStringCellValue(2)) && newServiceDescription != "0")
                                    posServiceDescription = newServiceDescription;

                                // Builds an Excel-style address, so the zero-based row index gets
                                // +1. Example: iRow 20 reads X21. The total is added before the
                                // price check, so it counts even for rows without a price.
                                var totalValue = sheet.GetNumericCellValue("X" + (iRow + 1));

                                // The key uses an empty service name when none is set, the same
                                // value the position gets, so both sides of the check later use
                                // matching keys.
                                if (totalValue.HasValue)
                                {
                                    var tplKey = Tuple.Create(posComplexName, posServiceName ?? "");
                                    var sumValue = CrsHelper.CrsGetValueOrDefault(complexCosts, tplKey, 0d);
                                    complexCosts[tplKey] = sumValue + totalValue.GetValueOrDefault();
                                }                                

                                // Price comes from column G (index 6). Rows with no price or a
                                // zero price create no position.
                                var valuePrice = row.GetNumericCellValue(6);

                                if (valuePrice == null || valuePrice.Value.IsZero(0d))
                                    continue;

                                // A position is kept even if it has a quantity in no stage;
                                // GetNzWellServiceCost then leaves it out, because it joins
                                // through the links.
                                var position = new TblNarZakazPosition
                                {
                                    dbid = Guid.NewGuid(),
                                    uidNarZakazWell = well.dbid,
                                    complexName = posComplexName,
                                    serviceName = posServiceName ?? "",
                                    serviceDescription = posServiceDescription ?? "",
                                    serviceContractor = row.GetStringCellValue(4),
                                    serviceUom = row.GetStringCellValue(5),
                                    servicePosition = actServicePosition,
                                    servicePrice = valuePrice.Value
                                };

                                // One link per stage column with a non-zero quantity. Example:
                                // quantities 2 and 0 in two stage columns give one link with
                                // positionValue 2.
                                foreach (var p in stagesByColumn)
                                {
                                    var positionValue = row.GetNumericCellValue(p.Key);

                                    if (positionValue == null || positionValue.Value.IsZero(0d))
                                        continue;

                                    var position2Stage = new TblNarZakazPosition2Stage
                                    {
                                        dbid = Guid.NewGuid(),
                                        uidNarZakazWell = well.dbid,
                                        uidNarZakazStage = p.Value.dbid,
                                        uidNarZakazPosition = position.dbid,
                                        positionValue = positionValue.Value
                                    };

                                    tblPositions2Stages.Add(position2Stage);
                                }

                                tblPositions.Add(position);
                            }
                        }

                        // The arrays must be set before GetNzWellServiceCost runs, because it
                        // reads them from the well.
                        well.Positions = tblPositions.ToArray();
                        well.PositionsInStages = tblPositions2Stages.ToArray();
                                                                      
                        // Recomputes cost per (complex, service) as the sum of quantity times
                        // price, and checks it against the column X totals collected above.
                        var wellCosts = GetNzWellServiceCost(well).ToArray();
                        // Keys are unique because the grouping already includes the well, complex
                        // and service names.
                        var realComplexCosts = wellCosts.ToDictionary(f => Tuple.Create(f.NzComplexName, f.NzServiceName), f => f.TotalNzServiceCost);
                        var mismatchBuilder = new StringBuilder();

                        // Only combinations that have at least one position-to-stage link are
                        // checked; an X total for a combination without links is not compared.
                        foreach (var p in realComplexCosts)
                        {
                            var calcCosts = CrsHelper.CrsGetValueOrDefault(complexCosts, p.Key, 0d);

                            // The tolerance is 0.0001. Each mismatch increases parseStatus by one
                            // and adds a line showing the X total, the computed value and their
                            // difference, formatted with the current culture's currency.
                            if (!FloatHelper.SameValue(calcCosts, p.Value, 0.0001))
                            {
                                well.parseStatus += 1;
                                var diffValue = calcCosts - p.Value;
                                mismatchBuilder.AppendFormat("Несовпадение затрат, комплекс: {0}; услуга: {1}; {2:C}-{3:C} ({4:C})", 
                                    p.Key.Item1, p.Key.Item2, calcCosts, p.Value, diffValue).AppendLine();
                            }
                        }

                        // Drilling check: E9 minus the computed cost of all complexes matching the
                        // drilling pattern. If E9 is empty, the difference is null and counts as
                        // 0.
                        var mismatchValue = (well.sheetDrillingCost - wellCosts.Where(f => f.NzComplexName.CrsVbLike("*буре*"))
                                                .Select(f => f.TotalNzServiceCost).Sum()).GetValueOrDefault();

                        // This mismatch goes into parseMessage but does not change parseStatus.
                        if (!FloatHelper.IsZero(mismatchValue, 0.0001))
                            mismatchBuilder.AppendLine(mismatchValue.ToString("C"));

                        // An empty message means every check passed.
                        well.parseMessage = mismatchBuilder.ToString();
                    }
                    catch (Exception ex)
                    {
                        // Any failure on a well sheet is rethrown with the sheet name and the
                        // original exception as inner exception; one bad sheet stops the whole
                        // parse.
                        throw new InvalidDataException("Ошибка разбора данных на листе " + sheet.SheetName, ex);
                    }
                }

                nzData.Wells = tblWells.ToArray();
                return nzData;
            }
            catch (Exception ex)
            {
                // Logged and flushed before rethrowing, so the entry is written even if the
                // process ends because of this exception.
                CrsHelper.WriteException(Log, ex, ex.ToString());
                CrsHelper.FlushLog();
                throw;
            }
        }
        /// <summary>
        /// WorkbookFactory reads the format from the stream content, so both older and newer Excel
        /// formats are accepted.
        /// </summary>
        private static IWorkbook OpenWorkbook(Stream inputStream)
        {
            try
            {
                return WorkbookFactory.Create(inputStream);

            }
            catch (Exception ex)
            {
                CrsHelper.WriteException(Log, ex, ex.ToString());
                CrsHelper.FlushLog();
                // Every open failure becomes InvalidDataException carrying the original exception.
                throw new InvalidDataException("Не удалось открыть книгу Excel. Возможно, она повреждена.", ex);
            }
        }

        /// <summary>
        /// All work runs inside one transaction that is committed at the end. A file whose hash is
        /// already stored is not parsed again; its stored header is linked instead.
        /// </summary>
        public static void AddOrBindNarZakaz(CrsContext ctx, IIdentity identity, Guid uidObject, string nzName, byte[] nzBytes, bool isOrenburgNz)
        {
            ctx.BeginTransaction();

            var strHash = NzHelper.ComputeHashAsString(nzBytes);

            // Guid.Empty from FirstOrDefault means no stored header has this hash.
            var nzId = ctx.GetTable<TblNarZakaz>().Where(f => f.hashValue == strHash)
                .Select(f => f.dbid)
                .FirstOrDefault();

            // The new file is parsed and inserted before any link changes, so the link always
            // points at a header that already exists.
            if (nzId == Guid.Empty)
            {
                var nzData = NzHelper.ParseNarZakaz(isOrenburgNz, nzName, new MemoryStream(nzBytes));
                NzHelper.InsertNarZakaz(ctx, nzData, identity);
                nzId = nzData.dbid;
            }

            // The object's current links. Those to other headers are removed, and those headers
            // are deleted if nothing else links to them.
            var dbNz2Objects = ctx.GetTable<TblNarZakaz2Object>().Where(f => f.uidObject == uidObject);
            var deleteIds = dbNz2Objects.Where(f => f.uidNarZakaz != nzId).Select(f => f.uidNarZakaz).ToArray();

            // With an empty id array this deletes nothing and removes no headers.
            NzHelper.RemoveNarZakazFromObject(ctx, uidObject, deleteIds);

            // LinqToDB InsertOrUpdate keyed on uidObject: the first lambda inserts a new link, the
            // second points an existing link at nzId, and the third gives the key.
            ctx.GetTable<TblNarZakaz2Object>().InsertOrUpdate(
                () => new TblNarZakaz2Object
                {
                    dbid = Guid.NewGuid(),
                    uidObject = uidObject,
                    uidNarZakaz = nzId
                },
                f => new TblNarZakaz2Object
                {
                    uidNarZakaz = nzId
                },
                () => new TblNarZakaz2Object
                {
                    uidObject = uidObject
                });

            ctx.CommitTransaction();
        }

        /// <summary>
        /// Удалить НЗ из списка
        /// НЗ также удаляется из БД, если на него не ссылается ни одна другая скважина
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="objectId"></param>
        /// <param name="nzIds"></param>
        public static void RemoveNarZakazFromObject(CrsContext ctx, Guid objectId, Guid[] nzIds)
        {
            //удаляем строчку просьбника
            ctx.GetTable<TblNarZakaz2Object>().Where(f => f.uidObject == objectId && nzIds.Contains(f.uidNarZakaz))
                .Delete();
            
            // The object's own link is deleted first, so this check only sees links from other
            // objects. Headers still linked elsewhere are kept.
            foreach (var nzId in nzIds)
            {
                //проверяем сиспользуется ли просьбник другими скважинами
                var isLinkedNz = ctx.GetTable<TblNarZakaz2Object>().Where(f => f.uidNarZakaz == nzId).Any();

                //если нет - удаляем просьбник
                if (!isLinkedNz)
                    DeleteNarZakaz(ctx, nzId);
            }
        }
        /// <summary>
        /// Полностью удаляем просьбник
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="nzIds"></param>
        public static void DeleteNarZakaz(CrsContext ctx, params Guid[] nzIds)
        {
            //удаляем план-факт выполнения
            var nzwQuery = ctx.CRS_nar_zakaz_well.Where(f => nzIds.Contains(f.uidNarZakaz)).Select(f => f.dbid);
            // Both queries are deferred subqueries, run inside each statement below. Wells must
            // therefore be deleted near the end and links after the day rows, or later filters
            // would match nothing.
            var nzpsQuery = ctx.CRS_nar_zakaz_position2stage.Where(f => nzwQuery.Contains(f.uidNarZakazWell)).Select(f => f.dbid);

            //удаляем просьбник из справочника скважин
            ctx.CRS_ref_well.Where(f => nzwQuery.Contains(f.uidNarZakazWell.Value))
                .Set(f => f.uidNarZakazWell, (Guid?)null).Update();

            // Day rows are found through the link ids, so they are removed before the links.
            ctx.CRS_nar_zakaz_position_day.Where(f => nzpsQuery.Contains(f.uidNarZakazPosition2Stage)).Delete();

            // Children go first (links, stages, positions), then wells, then the headers
            // themselves.
            ctx.CRS_nar_zakaz_position2stage.Where(f => nzwQuery.Contains(f.uidNarZakazWell)).Delete();
            ctx.CRS_nar_zakaz_stage.Where(f => nzwQuery.Contains(f.uidNarZakazWell)).Delete();
            ctx.CRS_nar_zakaz_position.Where(f => nzwQuery.Contains(f.uidNarZakazWell)).Delete();
            // Deleted after every statement that filters through nzwQuery.
            ctx.CRS_nar_zakaz_well.Where(f => nzwQuery.Contains(f.dbid)).Delete();
            ctx.CRS_nar_zakaz.Where(f => nzIds.Contains(f.dbid)).Delete();
        }


        /// <summary>
        /// The pattern has no wildcards; any well type that does not match it gives Nns.
        /// </summary>
        public static Dn7WellTypeEnum GetDn7WellType(this TblNarZakazWell nzWell)
        {
            return nzWell.sheetWellType.CrsVbLike("гс") ? Dn7WellTypeEnum.Gs : Dn7WellTypeEnum.Nns;
        }

        /// <summary>
        /// True when the trimmed pilot column matches the pattern that begins with the pilot word;
        /// blank or null gives false.
        /// </summary>
        public static bool HasPilot(this TblNarZakazWell nzWell)
        {
            return !string.IsNullOrWhiteSpace(nzWell.sheetPilot) && nzWell.sheetPilot.Trim().CrsVbLike("пилот*");
        }
        /// <summary>
        /// Keeps only the digits of the text. Example: "ГРП: 4" gives "4", which is 4. Text with no
        /// digits, or too many digits for an int, gives 0.
        /// </summary>
        public static int GrpCount(this TblNarZakazWell nzWell)
        {
            if (string.IsNullOrWhiteSpace(nzWell.sheetGrpCount))
                return 0;

            // Digits are joined in order, so separate numbers in the text merge into one.
            var strValue = new string(nzWell.sheetGrpCount.Trim().Where(char.IsDigit).ToArray());
            return int.TryParse(strValue, out int value) ? value : 0;
        }
        /// <summary>
        /// Same digit extraction as GrpCount, applied to the casing count text.
        /// </summary>
        public static int CasingCount(this TblNarZakazWell nzWell)
        {
            if (string.IsNullOrWhiteSpace(nzWell.sheetCasingCount))
                return 0;

            var strValue = new string(nzWell.sheetCasingCount.Trim().Where(char.IsDigit).ToArray());
            return int.TryParse(strValue, out int value) ? value : 0;
        }

        /// <summary>
        /// Result row for the total cost of one well.
        /// </summary>
        public class NzWellCost
        {
            /// <summary>
            /// Код скважины в просьбнике
            /// </summary>
            public Guid NzWellId { get; set; }
            /// <summary>
            /// Затраты за вышку из просьбника
            /// </summary>
            public double TotalNzCost { get; set; }
        }

        /// <summary>
        /// Result row for one well's cost per complex of work.
        /// </summary>
        public class NzWellComplexCost
        {
            /// <summary>
            /// Код скважины в просьбнике
            /// </summary>
            public Guid NzWellId { get; set; }
            /// <summary>
            /// Позиция в просьбнике
            /// </summary>
            public string NzComplexName { get; set; }
            /// <summary>
            /// Затраты на комплекс работ
            /// </summary>
            public double TotalNzComplexCost { get; set; }
        }

        /// <summary>
        /// Result row for one well's cost per complex and service; ParseNarZakaz uses it to check
        /// the sheet totals.
        /// </summary>
        public class NzWellServiceCost
        {
            /// <summary>
            /// Код скважины в просьбнике
            /// </summary>
            public Guid NzWellId { get; set; }
            /// <summary>
            /// Позиция в просьбнике
            /// </summary>
            public string NzComplexName { get; set; }
            /// <summary>
            /// Название услуги
            /// </summary>
            public string NzServiceName { get; set; }
            /// <summary>
            /// Затраты на услугу
            /// </summary>
            public double TotalNzServiceCost { get; set; }
        }
        /// <summary>
        /// Works only on the well's in-memory arrays. The inner joins drop links whose position or
        /// stage is missing, so an unsaved or partly loaded well can sum to less. Example:
        /// quantities 2 and 3 at price 100 give 500.
        /// </summary>
        public static double GetNzWellCost(this TblNarZakazWell nzWell)
        {
            var qry = from nzps in nzWell.PositionsInStages
                      join nzp in nzWell.Positions on nzps.uidNarZakazPosition equals nzp.dbid
                      join nzs in nzWell.Stages on nzps.uidNarZakazStage equals nzs.dbid
                      group new { nzp, nzps } by nzp.uidNarZakazWell into g
                      select new NzWellCost
                      {
                          NzWellId = g.Key,
                          TotalNzCost = g.Sum(f => f.nzps.positionValue * f.nzp.servicePrice)
                      };

            // All rows share one well id, so at most one group exists; with no links the sum is 0.
            return qry.Sum(f => f.TotalNzCost);
        }
        /// <summary>
        /// Deferred query, translated to SQL over all stored wells; callers filter by NzWellId.
        /// Same joins and formula as the in-memory version.
        /// </summary>
        public static IQueryable<NzWellComplexCost> GetNzWellComplexCostQuery(this LinqToDB.Data.DataConnection ctx)
        {
            var qry = from nzps in ctx.GetTable<TblNarZakazPosition2Stage>()
                      join nzp in ctx.GetTable<TblNarZakazPosition>() on nzps.uidNarZakazPosition equals nzp.dbid
                      join nzs in ctx.GetTable<TblNarZakazStage>() on nzps.uidNarZakazStage equals nzs.dbid
                      group new { nzp, nzps } by new { nzp.uidNarZakazWell, nzp.complexName } into g
                      select new NzWellComplexCost
                      {
                          NzWellId = g.Key.uidNarZakazWell,
                          NzComplexName = g.Key.complexName,
                          TotalNzComplexCost = g.Sum(f => f.nzps.positionValue * f.nzp.servicePrice)
                      };

            return qry;
        }
        /// <summary>
        /// In-memory version of the per-complex cost for one well; the result is lazy and is
        /// recomputed on each enumeration.
        /// </summary>
        public static IEnumerable<NzWellComplexCost> GetNzWellComplexCost(this TblNarZakazWell nzWell)
        {
            var qry = from nzps in nzWell.PositionsInStages
                      join nzp in nzWell.Positions on nzps.uidNarZakazPosition equals nzp.dbid
                      join nzs in nzWell.Stages on nzps.uidNarZakazStage equals nzs.dbid
                      group new { nzp, nzps } by new { nzp.uidNarZakazWell, nzp.complexName } into g
                      select new NzWellComplexCost
                      {
                          NzWellId = g.Key.uidNarZakazWell,
                          NzComplexName = g.Key.complexName,
                          TotalNzComplexCost = g.Sum(f => f.nzps.positionValue * f.nzp.servicePrice)
                      };

            return qry;
        }
        /// <summary>
        /// In-memory per-(complex, service) cost; service names are stored as empty strings rather
        /// than null, which matches the keys ParseNarZakaz builds.
        /// </summary>
        public static IEnumerable<NzWellServiceCost> GetNzWellServiceCost(this TblNarZakazWell nzWell)
        {
            var qry = from nzps in nzWell.PositionsInStages
                      join nzp in nzWell.Positions on nzps.uidNarZakazPosition equals nzp.dbid
                      join nzs in nzWell.Stages on nzps.uidNarZakazStage equals nzs.dbid
                      group new { nzp, nzps } by new { nzp.uidNarZakazWell, nzp.complexName, nzp.serviceName } into g
                      select new NzWellServiceCost
                      {
                          NzWellId = g.Key.uidNarZakazWell,
                          NzComplexName = g.Key.complexName,
                          NzServiceName = g.Key.serviceName,
                          TotalNzServiceCost = g.Sum(f => f.nzps.positionValue * f.nzp.servicePrice)
                      };

            return qry;
        }
        /// <summary>
        /// SQL form of GetNzWellServiceCost over all stored wells; the query runs only when it is
        /// enumerated.
        /// </summary>
        public static IQueryable<NzWellServiceCost> GetNzWellServiceCostQuery(this LinqToDB.Data.DataConnection ctx)
        {
            var qry = from nzps in ctx.GetTable<TblNarZakazPosition2Stage>()
                      join nzp in ctx.GetTable<TblNarZakazPosition>() on nzps.uidNarZakazPosition equals nzp.dbid
                      join nzs in ctx.GetTable<TblNarZakazStage>() on nzps.uidNarZakazStage equals nzs.dbid
                      group new { nzp, nzps } by new { nzp.uidNarZakazWell, nzp.complexName, nzp.serviceName } into g
                      select new NzWellServiceCost
                      {
                          NzWellId = g.Key.uidNarZakazWell,
                          NzComplexName = g.Key.complexName,
                          NzServiceName = g.Key.serviceName,
                          TotalNzServiceCost = g.Sum(f => f.nzps.positionValue * f.nzp.servicePrice)
                      };

            return qry;
        }
    }
}
