/*
 * Holds the input rows for a setup wizard: items with weight, karat, piece count and scrap flag,
 * category names, and contacts carrying opening debts in three separate amounts. Only the item row
 * notifies listeners of property changes, which lets its fields be edited in a bound view. The
 * other two classes are plain holders.
 */
using System;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Features.Suppliers.Commands;
using MediatR;
using System.ComponentModel;

namespace ZalvoFen.Application.Features.Settings
{
    /// <summary>
    /// Every setter raises PropertyChanged, even when the new value equals the old one.
    /// </summary>
    public class SetupItemInput : INotifyPropertyChanged
    {
        private string _description = string.Empty;
        private decimal _weight;
        private int _karat;
        /// <summary>
        /// Defaults to 1 here and in the constructor parameter, so a row created without a count
        /// means one piece.
        /// </summary>
        private int _pieceCount = 1;
        private string _categoryName = string.Empty;
        private bool _isScrap;

        public string Description { get => _description; set { _description = value; OnPropertyChanged(nameof(Description)); } }
        public decimal Weight { get => _weight; set { _weight = value; OnPropertyChanged(nameof(Weight)); } }
        public int Karat { get => _karat; set { _karat = value; OnPropertyChanged(nameof(Karat)); } }
        public int PieceCount { get => _pieceCount; set { _pieceCount = value; OnPropertyChanged(nameof(PieceCount)); } }
        public string CategoryName { get => _categoryName; set { _categoryName = value; OnPropertyChanged(nameof(CategoryName)); } }
        public bool IsScrap { get => _isScrap; set { _isScrap = value; OnPropertyChanged(nameof(IsScrap)); } }

        /// <summary>
        /// The constructor assigns through the setters, so each assignment raises PropertyChanged.
        /// No handler can be attached yet, so these events reach no one.
        /// </summary>
        public SetupItemInput(string description, decimal weight, int karat, string categoryName, bool isScrap, int pieceCount = 1)
        {
            Description = description;
            Weight = weight;
            Karat = karat;
            CategoryName = categoryName;
            IsScrap = isScrap;
            PieceCount = pieceCount;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The null-conditional call makes raising the event a no-op when nothing is subscribed.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class SetupCategoryInput
    {
        public string Name { get; set; } = string.Empty;
        public SetupCategoryInput(string name) => Name = name;
    }

    public class SetupContactWithDebtInput
    {
        public string Name { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public bool IsSupplier { get; set; }
        /// <summary>
        /// The debt amounts are kept as independent values and are never converted into one
        /// another. The constructor defaults each of them to zero.
        /// </summary>
        public decimal DebtIQD { get; set; }
        public decimal DebtUSD { get; set; }
        public decimal DebtGold { get; set; }
        /// <summary>
        /// The constructor does not set this, so it stays at its default until something assigns
        /// it.
        /// </summary>
        public Guid GeneratedId { get; set; }

        public SetupContactWithDebtInput(string name, string phone, bool isSupplier, decimal debtIQD = 0, decimal debtUSD = 0, decimal debtGold = 0)
        {
            Name = name;
            Phone = phone;
            IsSupplier = isSupplier;
            DebtIQD = debtIQD;
            DebtUSD = debtUSD;
            DebtGold = debtGold;
        }
    }
}
