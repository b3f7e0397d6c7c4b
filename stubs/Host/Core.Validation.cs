// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm;

namespace Kingdee.BOS.Core.Validation
{
    public abstract class AbstractValidator
    {
        public string EntityKey { get; set; }

        public Context Context { get; protected set; }

        public virtual void Initialize(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            this.Context = ctx;
        }

        public abstract void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx);
    }

    public class ValidateContext
    {
        private readonly List<ValidationErrorInfo> errors = new List<ValidationErrorInfo>();

        public ValidateContext(Enum_TimingPoint timingPoint, BusinessInfo businessInfo, OperateOption option, string operationNumber, bool isBatch)
        {
            this.TimingPoint = timingPoint;
            this.BusinessInfo = businessInfo;
            this.Option = option;
            this.OperationNumber = operationNumber;
            this.IsBatch = isBatch;
        }

        public Enum_TimingPoint TimingPoint { get; set; }

        public BusinessInfo BusinessInfo { get; set; }

        public OperateOption Option { get; set; }

        public string OperationNumber { get; set; }

        public bool IsBatch { get; set; }

        public void AddError(object dataEntity, ValidationErrorInfo errorInfo)
        {
            this.errors.Add(errorInfo);
        }

        public List<ValidationErrorInfo> Error()
        {
            return this.errors;
        }
    }

    public enum ErrorLevel
    {
        Warning,
        Error,
        SerioursError,
        SysError,
        NonBusinessLogicError,
        SuccessStopOp
    }

    public class ValidationErrorInfo
    {
        public ValidationErrorInfo(string errorFieldKey, string pkValue, int dataEntityIndex, int rowIndex, string code, string message, string title, ErrorLevel level)
        {
            this.ErrorFieldKey = errorFieldKey;
            this.PkValue = pkValue;
            this.DataEntityIndex = dataEntityIndex;
            this.RowIndex = rowIndex;
            this.Code = code;
            this.Message = message;
            this.Title = title;
            this.Level = level;
        }

        public string ErrorFieldKey { get; set; }

        public string PkValue { get; set; }

        public int DataEntityIndex { get; set; }

        public int RowIndex { get; set; }

        public string Code { get; set; }

        public string Message { get; set; }

        public string Title { get; set; }

        public ErrorLevel Level { get; set; }
    }

    public enum Enum_TimingPoint
    {
        Submit
    }
}
