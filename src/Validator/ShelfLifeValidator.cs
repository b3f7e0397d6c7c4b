/*
 * Checks each bill's entry rows against the material's on-shelf life. When a row's material has
 * shelf-life management and an expiry date, the bill date must not be later than the expiry date
 * minus the material's online life. The DateCheck setting under PUR_SystemParameter, read for each
 * bill's organization, decides whether that bill is skipped, only warned about, or blocked.
 * Validate collects one message per offending row across all bills. ThrowInterError then raises a
 * single interaction exception that lists them in a dialog and either blocks the save or asks the
 * user whether to continue.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Orm.DataEntity;
using System;
using System.Collections.Generic;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.K3.SCM.App.Validator
{ 
    //保存寿命期校验
    public class ShelfLifeValidator : AbstractValidator
    {
        /// <summary>
        /// Property names used to index the data: FOrganizationId on the bill header, FEntys for
        /// the entry collection, and FMaterial, FSEQ and FExpiryDate on each entry row.
        /// </summary>
        public string FOrganizationId { get; set; }
        public string FEntys { get; set; }
        public string FMaterial { get; set; }
        public string FSEQ { get; set;}
        //单据日期
        public string FDate { get; set; }
        public string FExpiryDate { get; set; }

        /// <summary>
        /// Adds nothing to validateContext; every finding goes through the exception thrown at the
        /// end, so offending rows anywhere in the batch produce one combined dialog.
        /// </summary>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }
            DateTime rkDt;
            DateTime dtOnlineLife = DateTime.MaxValue;
            DateTime scDt;
            int onlineUseTime = 0;
            DynamicObject dataEntity;
            DynamicObjectCollection entryRows, materialStock;
            String Unit;
            Field billNoField = validateContext.BusinessInfo.GetBillNoField();
            string BillNo = string.Empty;
            List<String> messages = new List<string>();
            bool forbid = false;
            var commonService = ServiceHelper.GetService<Kingdee.K3.SCM.Contracts.ICommonService>();
            for (int i = 0; i < dataEntities.Length; i++)
            {
                dataEntity = dataEntities[i].DataEntity;

                // The setting is read per bill with that bill's organization id, and a null or
                // blank value is treated as 2. Value 0 skips the bill, 1 blocks, and any other
                // non-zero value only warns.
                object dateCheck = commonService.GetSystemProfile(ctx, Convert.ToInt64(dataEntity[FOrganizationId]),
                                                       "PUR_SystemParameter", "DateCheck");
                short dateCheckstr = 0;
                if (dateCheck == null || string.IsNullOrWhiteSpace(dateCheck as string))
                    dateCheckstr = 2;
                else
                    dateCheckstr = Convert.ToInt16(dateCheck);
      
                if (dateCheckstr != 0) 
                {
                    //是否阻断提交
                    forbid = forbid || dateCheckstr == 1 ? true : false;
                    BillNo = dataEntity[billNoField.DynamicProperty] != null ? dataEntity[billNoField.DynamicProperty].ToString() : string.Empty;
                    // Only the date part of the bill date takes part in the comparison.
                    rkDt = DateTime.Parse(dataEntity[FDate].ToString()).Date;
                    entryRows = dataEntity[FEntys] as DynamicObjectCollection;
                    for (int j = 0; j < entryRows.Count; j++)
                    {
                        DynamicObject mate = entryRows[j][FMaterial] as DynamicObject;
                        if (mate != null)
                        {
                            materialStock = mate["MaterialStock"] as DynamicObjectCollection;
                            // Only the first MaterialStock row is consulted, and rows without
                            // shelf-life management or without an expiry date are not checked.
                            if (materialStock.Count > 0 && Convert.ToBoolean(materialStock[0]["IsKFPeriod"]) && entryRows[j][FExpiryDate] != null)
                            {
                                scDt = DateTime.Parse(entryRows[j][FExpiryDate].ToString());
                                if (materialStock[0]["ExpUnit"] != null)
                                {
                                    Unit = materialStock[0]["ExpUnit"].ToString();
                                    if (materialStock[0]["OnlineLife"] != null)
                                    {
                                        // Negated so the Add calls below move backwards from the
                                        // expiry date. Example: OnlineLife 3 with unit M makes the
                                        // expiry date minus three months the last acceptable
                                        // arrival date.
                                        onlineUseTime = -Convert.ToInt32(materialStock[0]["OnlineLife"]);

                                        switch (Unit)
                                        {
                                            case "Y":
                                                dtOnlineLife = scDt.AddYears(onlineUseTime);
                                                break;
                                            case "M":
                                                dtOnlineLife = scDt.AddMonths(onlineUseTime);
                                                break;
                                            case "D":
                                                dtOnlineLife = scDt.AddDays(onlineUseTime);
                                                break;
                                        }
                                        // A bill dated exactly on the limit passes; a bill dated
                                        // one day later reports the row's sequence number.
                                        if (rkDt.CompareTo(dtOnlineLife) > 0)
                                        {
                                            messages.Add(string.Format(ResManager.LoadKDString("第{0}条分录到货超出在架寿命期", "004075030003832", SubSystemType.SCM), entryRows[j][FSEQ]));
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
            }
            if (messages.Count > 0) ThrowInterError(messages, forbid);
        }
        /// <summary>
        /// Builds a K3DisplayerModel listing every message and throws KDInteractionException, keyed
        /// by this type's full name plus its assembly name. When blocking, the OK button is hidden,
        /// Cancel is relabelled as the confirm button and IsInteractive is false. Otherwise the
        /// buttons read yes and no, and the user may continue. SimpleMessage always carries the
        /// save-failed text.
        /// </summary>
        private void ThrowInterError(List<string> messages,bool forbid)
        {
            string identity = typeof(ShelfLifeValidator).ToString() + "," + typeof(ShelfLifeValidator).Assembly.GetName().Name;
            if (messages.Count > 0)
            {
                string cCaption = ResManager.LoadKDString("异常说明", "004075030003835", SubSystemType.SCM);
                K3DisplayerModel model = K3DisplayerModel.Create(this.Context, cCaption);

                if (forbid)
                {
                    model.Option.SetVariableValue("_FormTitle_", ResManager.LoadKDString("部分分录到货超出在架寿命期，单据保存失败！", "004075030003838", SubSystemType.SCM));
                    model.OKButton.Visible = false;
                    model.CancelButton.Caption = new LocaleValue(ResManager.LoadKDString("确定", "004075030003841", SubSystemType.SCM), this.Context.UserLocale.LCID);

                }
                else
                {
                    model.Option.SetVariableValue("_FormTitle_", ResManager.LoadKDString("单据部分分录到货超出在架寿命期，是否继续？", "004075030003844", SubSystemType.SCM));
                    model.OKButton.Caption = new LocaleValue(ResManager.LoadKDString("是", "004075030003847", SubSystemType.SCM), this.Context.UserLocale.LCID);
                    model.CancelButton.Caption = new LocaleValue(ResManager.LoadKDString("否", "004075030003850", SubSystemType.SCM), this.Context.UserLocale.LCID);
                }
                messages.ForEach(p => { model.AddMessage(p); });
                throw new KDInteractionException(identity)
                {
                    InteractionContext =
                    {
                        InteractionFormId = "BOS_K3Displayer",
                        K3DisplayerModel = model,
                        IsInteractive = !forbid,
                        SimpleMessage = ResManager.LoadKDString("部分分录到货超出在架寿命期，单据保存失败！", "004075030003838", SubSystemType.SCM),
                    }
                };
            }
        }
    }

}
