/*
 * An Entity Framework 6 DbContext that exposes each table of the application's database as a
 * DbSet. The constructor takes the connection string named in the config file and hands the new
 * connection to SqliteStore.Hook before any query can run. The DbConfigurationType attribute makes
 * EF use BilliardsDbConfiguration for this context. OnModelCreating refuses to build a model from
 * the classes, so the model must come from the metadata named in the connection string.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace Lorrovan.Models
{
    [DbConfigurationType(typeof(BilliardsDbConfiguration))]
    public partial class BilliardsDatabaseEntities : DbContext
    {
        /// <summary>
        /// Reads the connection string named BilliardsDatabaseEntities from the application config
        /// file (a SQLite file, see SqliteStore).
        /// </summary>
        public BilliardsDatabaseEntities()
            : base("name=BilliardsDatabaseEntities")
        {
            // Runs after the base constructor has created the connection object and before the
            // context is used, so whatever Hook attaches to Database.Connection applies to every
            // query and save through this instance.
            SqliteStore.Hook(Database.Connection);
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // EF6 calls OnModelCreating only when it must build the model from the classes (Code
            // First). Throwing UnintentionalCodeFirstException stops that, so this context works
            // only with a connection string that carries model metadata; with a plain connection
            // string the first use fails here.
            throw new UnintentionalCodeFirstException();
        }

        /// <summary>
        /// Each DbSet is one entity set that can be queried, added to and saved through this
        /// context. Accumulates, CheckOut_Historys and Club_Info hold types that raise property
        /// changes, so rows loaded from them can be bound directly to views.
        /// </summary>
        public virtual DbSet<Accumulate> Accumulates { get; set; }
        public virtual DbSet<Campaign> Campaigns { get; set; }
        public virtual DbSet<Club_Info> Club_Info { get; set; }
        public virtual DbSet<Customer_Buy_Cards> Customer_Buy_Cards { get; set; }
        public virtual DbSet<Customer_Cards> Customer_Cards { get; set; }
        public virtual DbSet<Customer> Customers { get; set; }
        public virtual DbSet<CheckOut_Historys> CheckOut_Historys { get; set; }
        public virtual DbSet<Detail_Event_Combos> Detail_Event_Combos { get; set; }
        public virtual DbSet<Detail_Products> Detail_Products { get; set; }
        public virtual DbSet<Device_Tokens> Device_Tokens { get; set; }
        public virtual DbSet<Error_Users> Error_Users { get; set; }
        public virtual DbSet<Event_Discounts> Event_Discounts { get; set; }
        public virtual DbSet<Event_Register> Event_Register { get; set; }
        public virtual DbSet<Fixed_Cost> Fixed_Cost { get; set; }
        public virtual DbSet<Game_Orders> Game_Orders { get; set; }
        public virtual DbSet<History_Ingredients> History_Ingredients { get; set; }
        public virtual DbSet<Input_Orders> Input_Orders { get; set; }
        public virtual DbSet<Inventory_Period> Inventory_Period { get; set; }
        public virtual DbSet<Ingredient> Ingredients { get; set; }
        public virtual DbSet<League_Tournament> League_Tournament { get; set; }
        public virtual DbSet<Menu_Categorys> Menu_Categorys { get; set; }
        public virtual DbSet<Module_Access> Module_Access { get; set; }
        public virtual DbSet<Notification_Logs> Notification_Logs { get; set; }
        public virtual DbSet<Ouput_Orders> Ouput_Orders { get; set; }
        public virtual DbSet<Output_Product_Orders> Output_Product_Orders { get; set; }
        public virtual DbSet<Product_Categorys> Product_Categorys { get; set; }
        public virtual DbSet<ProductIngredient> ProductIngredients { get; set; }
        public virtual DbSet<Return_Products> Return_Products { get; set; }
        public virtual DbSet<Server_Accounts> Server_Accounts { get; set; }
        public virtual DbSet<Setting_Coms> Setting_Coms { get; set; }
        public virtual DbSet<Stocktake_Details> Stocktake_Details { get; set; }
        public virtual DbSet<Stocktake_Sheets> Stocktake_Sheets { get; set; }
        public virtual DbSet<Supplier_VAT> Supplier_VAT { get; set; }
        public virtual DbSet<Supplier> Suppliers { get; set; }
        public virtual DbSet<Table_Detail_Prices> Table_Detail_Prices { get; set; }
        public virtual DbSet<Table_Transfer_History> Table_Transfer_History { get; set; }
        public virtual DbSet<Table> Tables { get; set; }
        public virtual DbSet<TableType> TableTypes { get; set; }
        public virtual DbSet<Training_Card_Times> Training_Card_Times { get; set; }
        public virtual DbSet<Training_Cards> Training_Cards { get; set; }
        public virtual DbSet<Transform_Shifts> Transform_Shifts { get; set; }
        public virtual DbSet<Unit_Product> Unit_Product { get; set; }
        public virtual DbSet<User_Check_Errors> User_Check_Errors { get; set; }
        public virtual DbSet<User_Check_Times> User_Check_Times { get; set; }
        public virtual DbSet<UserRole> UserRoles { get; set; }
        public virtual DbSet<User> Users { get; set; }
        public virtual DbSet<Voucher> Vouchers { get; set; }
        public virtual DbSet<Zone> Zones { get; set; }
        /// <summary>
        /// Invoices and Invoices_Details are separate sets; nothing here sets up how their rows
        /// relate, as the model metadata defines that.
        /// </summary>
        public virtual DbSet<Invoice> Invoices { get; set; }
        public virtual DbSet<Invoices_Details> Invoices_Details { get; set; }
        public virtual DbSet<Discount_Historys> Discount_Historys { get; set; }
        public virtual DbSet<Exchange_Histories> Exchange_Histories { get; set; }
        public virtual DbSet<Game_Transfer_History> Game_Transfer_History { get; set; }
        public virtual DbSet<Product_Orders> Product_Orders { get; set; }
        public virtual DbSet<Product> Products { get; set; }
        public virtual DbSet<Stock_Orders> Stock_Orders { get; set; }
        public virtual DbSet<Usage_Stock_Orders> Usage_Stock_Orders { get; set; }
        public virtual DbSet<Informations_Accumulate> Informations_Accumulate { get; set; }
        public virtual DbSet<Informations_Games> Informations_Games { get; set; }
        public virtual DbSet<Informations_Products> Informations_Products { get; set; }
        public virtual DbSet<Price_Management> Price_Management { get; set; }
    }
}
