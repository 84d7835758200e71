/*
 * Names the role a station runs as: main, cashier or waiter.
 */
namespace Obremex.Pos;

public enum StationRole { Main, Cashier, Waiter }
