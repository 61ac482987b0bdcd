/*
 * Handles the HR requests for employees: it registers them with a hashed password, lists them,
 * sums up active staff, and moves money through staff loans and monthly salaries. Every handler
 * first demands the Admin role through the authorization service. The three money handlers also
 * call the daily closure guard. They then work inside a serializable transaction on the shared
 * unit of work: load the employee, change its loan balance, ask the accounting engine to record
 * the movement, save and commit. On any exception they roll back and rethrow. The two queries read
 * without tracking and build their DTOs in memory.
 */
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using System.Data;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoFen.Application.Features.Hr
{
    /// <summary>
    /// One instance serves six request types, and MediatR picks the Handle overload by the type of
    /// the request.
    /// </summary>
    public class EmployeeHandlers :
        IRequestHandler<RegisterEmployeeCommand, Guid>,
        IRequestHandler<GetEmployeesQuery, List<EmployeeDto>>,
        IRequestHandler<GetHrDashboardMetricsQuery, HrDashboardMetricsDto>,
        IRequestHandler<IssueStaffLoanCommand, bool>,
        IRequestHandler<RepayStaffLoanCommand, bool>,
        IRequestHandler<ProcessSalaryCommand, bool>
    {
        /// <summary>
        /// Shared by all handlers for repositories, transactions and saving; each mutating handler
        /// opens and ends its own transaction on it.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        private readonly IAccountingEngine _accountingEngine;
        private readonly ZalvoFen.Application.Common.Interfaces.IPasswordHasher _passwordHasher;

        private readonly ZalvoFen.Application.Common.Interfaces.IAuthorizationService _auth;

        public EmployeeHandlers(IUnitOfWork unitOfWork, IAccountingEngine accountingEngine, ZalvoFen.Application.Common.Interfaces.IPasswordHasher passwordHasher, ZalvoFen.Application.Common.Interfaces.IAuthorizationService auth)
        {
            _unitOfWork = unitOfWork;
            _accountingEngine = accountingEngine;
            _passwordHasher = passwordHasher;
            _auth = auth;
        }

        public async Task<Guid> Handle(RegisterEmployeeCommand request, CancellationToken cancellationToken)
        {
            _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Admin);
            // If hashing, adding or saving throws, the catch rolls the transaction back, so no
            // half-written employee is committed.
            await _unitOfWork.BeginNonInventoryTransactionAsync(IsolationLevel.Serializable, cancellationToken);
            try
            {
                // Only the hash goes into the Employee; the plain password is used nowhere else in
                // this method.
                var hashed = _passwordHasher.HashPassword(request.Password);
                var employee = new Employee(
                    request.FullName,
                    request.Username,
                    hashed,
                    request.JobRole,
                    request.Phone,
                    request.NationalId,
                    request.BaseSalary);

                await _unitOfWork.Repository<Employee>().AddAsync(employee);
                await _unitOfWork.SaveChangesAsync(cancellationToken);
                await _unitOfWork.CommitTransactionAsync(cancellationToken);
                return employee.Id;
            }
            catch
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                throw;
            }
        }

        public async Task<List<EmployeeDto>> Handle(GetEmployeesQuery request, CancellationToken cancellationToken)
        {
            _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Admin);
            // Returns every employee, inactive ones included, sorted by FullName in the query;
            // AsNoTracking because nothing here is modified.
            var employees = await _unitOfWork.Repository<Employee>()
                .Query()
                .AsNoTracking()
                .OrderBy(x => x.FullName)
                .ToListAsync(cancellationToken);

            // The DTO mapping runs in memory after ToListAsync, so the constructor call is not
            // translated to SQL.
            return employees
                .Select(x => new EmployeeDto(
                    x.Id,
                    x.FullName,
                    x.Username,
                    x.JobRole,
                    x.Phone,
                    x.NationalId,
                    x.BaseSalary,
                    x.IsActive,
                    x.CurrentLoanBalance))
                .ToList();
        }

        public async Task<HrDashboardMetricsDto> Handle(GetHrDashboardMetricsQuery request, CancellationToken cancellationToken)
        {
            _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Admin);
            var employees = await _unitOfWork.Repository<Employee>()
                .Query()
                .AsNoTracking()
                .Where(x => x.IsActive)
                .ToListAsync(cancellationToken);

            // Example: two active employees with BaseSalary 3000 and 2000 and loan balances 500
            // and 0 give total 2, payroll 5000 and loans 500; no active employees give 0, 0, 0.
            var total = employees.Count;
            var monthlyPayroll = employees.Sum(x => x.BaseSalary);
            var totalLoans = employees.Sum(x => x.CurrentLoanBalance);

            return new HrDashboardMetricsDto(total, monthlyPayroll, totalLoans);
        }

        public async Task<bool> Handle(IssueStaffLoanCommand request, CancellationToken cancellationToken)
        {
            _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Admin);
            // Called before the amount check and before any transaction is opened.
            await ZalvoFen.Application.Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, cancellationToken);
            // A zero or negative amount returns false before the transaction starts, so there is
            // nothing to roll back.
            if (request.LoanAmount <= 0) return false;

            await _unitOfWork.BeginNonInventoryTransactionAsync(IsolationLevel.Serializable, cancellationToken);
            try
            {
                // A missing, inactive or deleted employee throws inside the try, which rolls the
                // transaction back.
                var employee = await _unitOfWork.Repository<Employee>().GetByIdAsync(request.EmployeeId);
                if (employee == null || !employee.IsActive || employee.IsDeleted)
                    throw new Exception("الموظف غير موجود أو غير نشط.");

                // The balance change and the accounting record are followed by one SaveChanges and
                // commit; an exception from either leads to rollback.
                employee.AddLoan(request.LoanAmount);
                
                await _accountingEngine.RecordStaffLoanIssueAsync(employee, request.LoanAmount, cancellationToken);

                await _unitOfWork.SaveChangesAsync(cancellationToken);
                await _unitOfWork.CommitTransactionAsync(cancellationToken);
                return true;
            }
            catch
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                throw;
            }
        }

        public async Task<bool> Handle(RepayStaffLoanCommand request, CancellationToken cancellationToken)
        {
            _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Admin);
            await ZalvoFen.Application.Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, cancellationToken);
            if (request.RepaymentAmount <= 0) return false;

            await _unitOfWork.BeginNonInventoryTransactionAsync(IsolationLevel.Serializable, cancellationToken);
            try
            {
                var employee = await _unitOfWork.Repository<Employee>().GetByIdAsync(request.EmployeeId);
                if (employee == null || !employee.IsActive || employee.IsDeleted)
                    throw new Exception("الموظف غير موجود أو غير نشط.");

                // The repayment may equal the balance but not exceed it: a balance of 500 accepts
                // 500 and rejects 501.
                if (request.RepaymentAmount > employee.CurrentLoanBalance)
                    throw new Exception("المبلغ المدفوع أكبر من السلفة المتبقية.");

                employee.SettleLoan(request.RepaymentAmount);
                
                await _accountingEngine.RecordStaffLoanRepaymentAsync(employee, request.RepaymentAmount, cancellationToken);

                await _unitOfWork.SaveChangesAsync(cancellationToken);
                await _unitOfWork.CommitTransactionAsync(cancellationToken);
                return true;
            }
            catch
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                throw;
            }
        }
        /// <summary>
        /// Pays one month's salary and takes as much of the loan balance as it can, while leaving
        /// the employee at least 10% of BaseSalary.
        /// </summary>
        public async Task<bool> Handle(ProcessSalaryCommand request, CancellationToken cancellationToken)
        {
            _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Admin);
            await ZalvoFen.Application.Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, cancellationToken);
            await _unitOfWork.BeginNonInventoryTransactionAsync(IsolationLevel.Serializable, cancellationToken);
            try
            {
                var employee = await _unitOfWork.Repository<Employee>().GetByIdAsync(request.EmployeeId);
                if (employee == null || !employee.IsActive || employee.IsDeleted)
                    throw new Exception("الموظف غير موجود أو غير نشط.");

                // Checked inside the try after the employee is loaded, so a negative bonus also
                // rolls the transaction back.
                if (request.ExtraBonus < 0)
                    throw new ArgumentException("المكافأة الإضافية لا يمكن أن تكون سالبة.");

                // منع دفع المرتب مرتين في نفس الشهر
                string expectedReference = $"SAL-{DateTime.UtcNow:yyyyMM}-{employee.Id.ToString().Substring(0, 4)}";
                // The key is SAL-, the current UTC year and month, and the first four characters
                // of the employee Id. A prior payment is found only when a journal entry carries
                // exactly this reference for the same month.
                bool alreadyPaid = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.JournalEntry>()
                    .Query()
                    .AnyAsync(je => je.ReferenceNumber == expectedReference, cancellationToken);
                if (alreadyPaid)
                    throw new InvalidOperationException("تم صرف راتب هذا الموظف لهذا الشهر مسبقاً.");

                // Gross is BaseSalary plus the bonus; net starts equal to gross and shrinks only
                // through the loan deduction.
                decimal grossSalary = employee.BaseSalary + request.ExtraBonus;
                decimal netSalary = grossSalary;
                decimal loanDeducted = 0;

                // Simplified auto-deduction logic: Deduct loan if employee has a balance
                if (employee.CurrentLoanBalance > 0)
                {
                    // Deduct up to the remaining loan balance
                    if (employee.CurrentLoanBalance >= netSalary)
                    {
                        // The loan covers the whole gross, so all of it is deducted for now; the
                        // floor check below may give part of it back.
                        loanDeducted = netSalary;
                        netSalary = 0;
                    }
                    else
                    {
                        // The balance is smaller than gross, so the whole balance is deducted and
                        // the rest is paid.
                        loanDeducted = employee.CurrentLoanBalance;
                        netSalary -= employee.CurrentLoanBalance;
                    }
                }

                // The floor is 10% of BaseSalary, not of gross. Example: BaseSalary 1000, bonus 0
                // and loan 1500 give deduction 1000 and net 0 above; net is below 100, so the
                // deduction becomes 900 and net 100. With a loan of 950, net 50 is also raised to
                // 100 with deduction 900, which leaves 50 of the loan.
                var minSalaryRequired = employee.BaseSalary * 0.10m;
                if (loanDeducted > 0 && netSalary < minSalaryRequired)
                {
                    loanDeducted = grossSalary - minSalaryRequired;
                    netSalary = minSalaryRequired;
                    // A negative deduction arises only when gross is below the floor; then no loan
                    // is taken and the whole gross is paid.
                    if (loanDeducted < 0)
                    {
                        loanDeducted = 0;
                        netSalary = grossSalary;
                    }
                }

                // Called even when the deduction is zero; in every branch above, net plus
                // deduction equals gross, and the engine receives all three.
                employee.SettleLoan(loanDeducted);
                await _accountingEngine.RecordSalaryPaymentAsync(employee, grossSalary, loanDeducted, netSalary, cancellationToken);

                await _unitOfWork.SaveChangesAsync(cancellationToken);
                await _unitOfWork.CommitTransactionAsync(cancellationToken);
                return true;
            }
            catch
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                throw;
            }
        }
    }
}
