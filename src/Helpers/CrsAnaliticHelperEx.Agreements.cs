/*
 * Builds the agreement list for cards from the contract table and caches it, with helpers to sort
 * it and to read well stage data. ReadAgreementItems runs the contract query and attaches each
 * additional agreement to its parent main agreement. GetAgreementItems serves that result from
 * MemoryCache.Default and rebuilds it on a cache miss. DefaultSort then orders the list by
 * operator number looked up in a second context.
 */
using System;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Principal;
using crs.Api;
using Crs.Db;
using CodeJam;
using CodeJam.Collections;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.Tools;
using NLog;

namespace crs.Helpers
{
  public static partial class CrsAnaliticHelperEx
  {
    private static AgreementItem[] ReadAgreementItems(CrsContext ctx)
    {
      try
      {
        // Only rows not flagged as deleted are read, and the whole result is loaded into memory
        // before it is grouped.
        var items = CreateAgreementQuery(ctx, ctx.CRS_doc_contract.Where(x => x.IsDeleted == false)).ToArray();

        // A row with no parent is a main agreement; ToDictionary throws on a duplicate objUID,
        // which the catch below turns into a null result.
        var dictionaryMainDoc = items.Where(f => !f.uidParent.HasValue).ToDictionary(f => f.objUID);
        // Every row that is not a main agreement, so every row with a parent, is copied into an
        // AdditionalAgreementItem with double spaces in serviceName reduced.
        var dictionaryAdditDoc = items.Where(f => !dictionaryMainDoc.ContainsKey(f.objUID))
          .Select(f =>
          {
            return new AdditionalAgreementItem
            {
              objUID = f.objUID,
              DocId = f.DocId,
              BaseDocId = f.BaseDocId,

              externalID = f.externalID,
              branchName = f.branchName,
              startDate = f.startDate,
              serviceName = (f.serviceName ?? "").Replace("  ", " "),
              serviceCode = f.serviceCode,
              branchUID = f.branchUID,
              finalDate = f.finalDate,
              contractorName = f.contractorName,
              price = f.price,
              signatureDate = f.signatureDate,
              vat = f.vat,
              isClosed = f.isClosed,
              link = f.link,
              DocTypeName = f.DocTypeName,
              priceVAT = f.priceVAT,
              lotusID = f.lotusID,
              durationType = f.durationType,
              uidParent = f.uidParent,
              sapSum = f.sapSum,
              ContractCurrency = f.ContractCurrency
            };
          }).ToDictionary(f => f.objUID);

        {
          foreach (var add in dictionaryMainDoc.Values)
          {
            add.serviceName = (add.serviceName ?? "").Replace("  ", " ");

            // Children are matched by uidParent. An additional agreement whose parent is not among
            // the main agreements is attached nowhere and is dropped from the result.
            var addDocs = dictionaryAdditDoc.Values.Where(item => item.uidParent == add.objUID)
              .OrderBy(f => f.signatureDate).ThenBy(f => f.startDate);

            add.LinkedDocs = addDocs.ToArray();

            // The count is stored next to the array so callers get it without touching LinkedDocs.
            add.linkedDocsCount = add.LinkedDocs.Length;
          }
        }

        return dictionaryMainDoc.Values.ToArray();
      }
      catch (Exception exception)
      {
        // Any failure is logged and reported to the caller as null instead of an exception.
        CrsHelper.WriteException(Log, exception);

        return null;
      }
    }

    /// <summary>
    /// Договоры СЭД Lotus для карточек: реквизиты договора и ссылка на документ в Lotus (CRS_doc_object.fileLink)
    /// </summary>
    private static IQueryable<AgreementItem> CreateAgreementQuery(CrsContext ctx, IQueryable<CRS_doc_contract> contracts)
    {
      // A left join on dbid, so a contract with no matching CRS_doc_object row is still returned
      // and its link is null.
      return from c in contracts
        from o in ctx.CRS_doc_object.Where(o => o.dbid == c.dbid).DefaultIfEmpty()
        select new AgreementItem
        {
          objUID = c.dbid,
          uidParent = c.uidParent,
          DocId = c.lotusDocumentID,
          BaseDocId = c.lotusBaseDocumentID,
          lotusID = c.lotusInnerID,
          DocTypeName = c.lotusDocumentTypeName,
          externalID = c.externalID,
          link = o.fileLink,
          branchUID = c.uidVelnenixCompany.ToString(),
          branchName = c.lotusBranchName,
          serviceCode = c.lotusServiceCode,
          serviceName = c.lotusServiceName,
          contractorName = c.lotusContractorName,
          signatureDate = c.lotusSignatureDate,
          startDate = c.lotusStartDate,
          finalDate = c.lotusFinalDate,
          durationType = c.lotusDurationType,
          isClosed = c.lotusIsClosed,
          price = c.lotusPrice,
          priceVAT = c.lotusPriceVAT,
          vat = c.lotusVATvalue,
          ContractCurrency = c.ContractCurrency,
          sapSum = c.sapAmmount,
        };
    }

    /// <summary>
    /// Copies only the listed fields. objUID, uidParent, sapSum and ContractCurrency are not
    /// copied, unlike the projection in ReadAgreementItems.
    /// </summary>
    private static AdditionalAgreementItem AdditionalAgreementItem(AgreementItem dop)
    {
      var res = new AdditionalAgreementItem();

      res.contractorName = dop.contractorName;
      res.branchName = dop.branchName;
      res.startDate = dop.startDate;
      res.serviceName = dop.serviceName;
      res.DocTypeName = dop.DocTypeName;
      res.serviceCode = dop.serviceCode;
      res.finalDate = dop.finalDate;
      res.externalID = dop.externalID;
      res.branchUID = dop.branchUID;
      res.DocId = dop.DocId;
      res.signatureDate = dop.signatureDate;
      res.price = dop.price;
      res.isClosed = dop.isClosed;
      res.link = dop.link;
      res.BaseDocId = dop.BaseDocId;
      res.priceVAT = dop.priceVAT;
      res.lotusID = dop.lotusID;
      res.durationType = dop.durationType;
      res.vat = dop.vat;

      return res;
    }

    public static AgreementItem[] GetAgreementItems()
    {
      // The key comes out as "CrsAnaliticHelperEx$AgreementItem[]", because the array type name
      // keeps its brackets.
      var cacheKey = string.Join("$", typeof(CrsAnaliticHelperEx).Name, typeof(AgreementItem[]).Name);

      var agreementItems = CrsHelper.CrsGetData<AgreementItem[]>(MemoryCache.Default, cacheKey);

      if (agreementItems == null)
      {
        agreementItems = ReadAgreementItems();

        // Absolute expiry, so the list is rebuilt at most once an hour however often it is read.
        CrsHelper.CrsAddAbsoluteTime(MemoryCache.Default, cacheKey, agreementItems, TimeSpan.FromMinutes(60), null);
      }

      return agreementItems;
    }

    public static AgreementItem[] DefaultSort(this AgreementItem[] items)
    {
      using (var ctx = CrsDataHelper.CreateWellsiteContext(null))
      {
        // Maps operator dbid to its number and short name; operators without a number are left
        // out, so branches pointing at them sort last.
        var refData = ctx.REF_v_operator
          .Where(f => f.num != null)
          .ToDictionary(f => f.dbid, f => new {f.num, f.abbrName});

        // Items whose branchUID is empty, not a Guid, or not a numbered operator get int.MaxValue.
        // For example, numbers 3, 1 and missing sort as 1, 3 and then the missing one. Ties fall
        // through to branch name, signature date and start date.
        return items.OrderBy(f =>
          {
            if (string.IsNullOrWhiteSpace(f.branchUID))
            {
              return int.MaxValue;
            }

            Guid branchGuid;

            if (!Guid.TryParse(f.branchUID, out branchGuid))
            {
              return int.MaxValue;
            }

            var num = refData.CrsGetValueOrDefault(branchGuid, null)?.num;

            if (!num.HasValue)
            {
              return int.MaxValue;
            }

            return num.Value;
          })
          .ThenBy(f => f.branchName)
          .ThenBy(f => f.signatureDate)
          .ThenBy(f => f.startDate)
          .ToArray();
      }
    }

    /// <summary>
    /// Reads every stage of one GTM record and maps it to StageInfo without a key. Dbid is
    /// Guid.Empty, the short stage name is preferred, and a missing actual depth or TVD becomes 0.
    /// </summary>
    private static StageInfo[] GetStageInfos(IIdentity identity, CrsContext ctx, Guid gtmId)
    {
      var stages = ctx.CRS_velnenix_well_stage.Where(f => f.uidVelnenixGtm == gtmId);

      return stages.Select(f => new StageInfo
      {
        Dbid = Guid.Empty,
        Name = f.shortStageName ?? f.stageName,
        Order = f.stageNum,

        CasingDuration = f.casingDurationActual,
        TimeEnd = f.stageTimeEnd,
        TimeBegin = f.stageTimeBegin,
        Depth = f.casingShoeDepthActual ?? 0,
        Diameter = f.casingDiameterActual,
        PCasingDuration = f.casingDurationPlanned,
        PDrillingDuration = f.drillingDurationPlanned,
        PTestingDuration = f.testingDurationPlanned,
        PDepth = f.casingShoeDepthPlanned,
        TestingDuration = f.testingDurationActual,
        UidCasingKind = f.uidCasingKind,
        UidWell = f.uidVelnenixWell,
        Penetration = Convert.ToSingle(f.penetrationActual),
        Tvd = f.tvdBottomActual ?? 0
      }).ToArray();
    }
  }
}
