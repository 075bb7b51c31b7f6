/*
 * Handles the ladder's order entry for one side: changing the working quantity at a price row,
 * cancelling every working order on a side, and flattening the account. OP_CreateBuyOrSellOrder
 * compares the unbracketed remaining quantity at the row with a target. It grows that quantity by
 * reusing strategy OCO pairs, enlarging the oldest order or placing a new one. It shrinks it by
 * cancelling or reducing orders oldest first. Cancels and changes go through
 * CancelAndChangeOrders, which repeats the licence and trial checks before calling the account,
 * and merge-mode state is cleared once a merge source row has no working orders left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using App.Text;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;

namespace LadderTrader.ViewModels.ChartTrLadder
{
	public partial class ChartTrLadderVM
	{
		/// <summary>
		/// Moves the working orders on one side at one price toward a target quantity. A null
		/// targetQty means the current unbracketed working quantity plus SelectedQuantity. With
		/// isDeltaQty, targetQty is the change itself, not the total.
		/// </summary>
		public void OP_CreateBuyOrSellOrder(double pricePointMid, OrderAction action, OrderType type, int? targetQty = null, bool isDeltaQty = false)
		{
			if (!LadderTrader.Misc.Utils.IsLicenceValid()) return;

			// The trial check uses the absolute value of targetQty, or 0 when it is null.
			if (LadderTrader.Misc.Utils._IsLicenseTrial && !CheckOrderQuantity_TrialPeriod(Math.Abs(targetQty ?? 0)))
			{
				trialLimitHandler?.Invoke(this, EventArgs.Empty);
				return;
			}

			var account =		SelectedAccount;
			var atm =			SelectedAtm;
			var tif =			SelectedTif;

			#region validation

			if (account == null)
			{
				MessageBox.Show(TextResources.Text379(), TextResources.Text380());
				return;
			}

			var instrument = ChartInstrument;
			if (instrument == null)
			{
				MessageBox.Show(TextResources.Text381(), TextResources.Text380());
				return;
			}

			var quantity =		SelectedQuantity;
			if (targetQty == null && quantity < 1)
			{
				MessageBox.Show(TextResources.Text382(), TextResources.Text380());
				return;
			}

			#endregion

			// Only Buy selects the buy-side pair; every other action, BuyToCover included, selects
			// Sell and SellShort.
			var orderActions = new List<OrderAction>();

			if (action != OrderAction.Buy)
			{ orderActions.Add(OrderAction.Sell); orderActions.Add(OrderAction.SellShort); }
			else
			{ orderActions.Add(OrderAction.Buy); orderActions.Add(OrderAction.BuyToCover); }

			// Only this side's working orders on the chart instrument at the row's price count, as
			// the row's target quantity does.
			var actionOrders = SelectedAccount?.Orders?.ToList()?.Where(o => orderActions.Contains(o.OrderAction) && IsWorkingChartOrder(o) && IsPriceEqual(GetOrderDisplayPrice(o), pricePointMid))?.ToList();

			// Unlike actionOrders, this holds the side's working orders at every price, not only
			// this row.
			var cancelOrders = GetWorkingOrders(orderActions);

			var noOCOItems = actionOrders!.Where(o => string.IsNullOrWhiteSpace(o.Oco)).ToList();

			// Remaining quantity of the row's orders without an OCO id, e.g. an order of 5 with 2
			// filled plus an order of 3 gives 6.
			var existingQty = noOCOItems.Sum(o => o.Quantity - o.Filled);

			// With existing 6 and SelectedQuantity 2 the target becomes 8.
			if (targetQty == null)
			{
				targetQty = existingQty + SelectedQuantity;
			}

			if (targetQty != null)
			{
				// Target 8 against existing 6 gives +2. With isDeltaQty the value is taken as is,
				// so -3 asks for a reduction of 3 whatever the row holds.
				var deltaQnt = (int)targetQty - existingQty;
				if (isDeltaQty) deltaQnt = targetQty.Value;

				//check if all items have been ATM owned
				if ((deltaQnt != 0 && isDeltaQty) && (actionOrders.Where(o => HasOwnedOcoOrder(o)).Count() == actionOrders.Count))
				{
					MessageBox.Show(TextResources.Text383(), TextResources.Text384());
					return;
				}

				if (deltaQnt > 0)
				{
					// Absorbing strategy OCO pairs only runs for an absolute target with an ATM
					// selected and at least one working order on the side owned by a named
					// strategy.
					if (!isDeltaQty && atm != null)
					{
						var atmOwnerNames = cancelOrders.Select(x => x.GetOwnerStrategy()?.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

						if (atmOwnerNames.Count > 0)
						{
							var ocoItems = cancelOrders.Where(x => !string.IsNullOrWhiteSpace(x.Oco)).ToList();
							List<Order> itemsToCancel = new List<Order>(), itemsToChange = new List<Order>();

							int collectedQty = 0;

							// Each pass removes every order sharing next's OCO id from ocoItems,
							// so the loop ends. Pairs are taken from any price on the side.
							while (deltaQnt > 0 && ocoItems.Any(i => !string.IsNullOrWhiteSpace(i.Oco)))
							{
								var next = ocoItems.FirstOrDefault(i => !string.IsNullOrWhiteSpace(i.Oco));
								var ownerStrategy = next.GetOwnerStrategy();
								var ownerAtm = ownerStrategy as AtmStrategy;

								var pair = cancelOrders.Where(i => i.Oco == next.Oco).ToList();
								pair.ForEach(i => ocoItems.Remove(i));

								// Only two-leg pairs are used. Example: legs with 3 and 5
								// remaining and delta 4 give a balanced 3; delta drops to 1, and
								// either a new order of 3 is placed under the owner strategy or
								// the 3-leg is cancelled, the 5-leg is cut by 3 and 3 is
								// collected.
								if (pair.Count == 2)
								{
									var atmBalancedQuantity = pair.Select(x => x.Quantity - x.Filled).Min();

									if (atmBalancedQuantity > 0)
									{
										if (atmBalancedQuantity <= deltaQnt)
										{
											deltaQnt -= atmBalancedQuantity;
											if (ownerStrategy != null)
											{
												PlaceOrder(account, instrument, tif, action, atmBalancedQuantity, pricePointMid, type, ownerAtm, TextResources.Text385());
											}
											else
											{
												itemsToCancel.AddRange(pair.Where(x => x.Quantity - x.Filled <= atmBalancedQuantity));
												// The larger leg keeps what is left over the absorbed quantity.
												pair.Where(x => x.Quantity - x.Filled > atmBalancedQuantity).ToList().ForEach(i => { i.QuantityChanged = i.Quantity - atmBalancedQuantity; itemsToChange.Add(i); });
												collectedQty += atmBalancedQuantity;
											}
										}
										else
										{
											// The pair covers more than the delta, so only the
											// delta is placed or taken from both legs.
											if (ownerStrategy != null)
												PlaceOrder(account, instrument, tif, action, deltaQnt, pricePointMid, type, ownerAtm, TextResources.Text385());
											else
											{
												pair.ForEach(i => { i.QuantityChanged = i.Quantity - deltaQnt; itemsToChange.Add(i); });
												collectedQty += deltaQnt;
											}
											deltaQnt = 0;
										}
									}
								}
							}

							// Legs taken from ownerless pairs are cancelled or reduced first, then
							// their collected quantity is placed as one order with no ATM.
							CancelAndChangeOrders(account, itemsToChange, itemsToCancel);

							if (collectedQty > 0)
								PlaceOrder(account, instrument, tif, action, collectedQty, pricePointMid, type, null, TextResources.Text116());
						}
					}

					if (deltaQnt == 0) return;

					// The oldest order at the row not owned through an OCO gets the rest. If it
					// belongs to an ATM a new order is placed under that ATM, otherwise its
					// quantity is raised through a change.
					var order = actionOrders.Where(o => !HasOwnedOcoOrder(o)).OrderBy(o => o.Time).FirstOrDefault();
					if (order != null)
					{
						var ownerAtm = order.GetOwnerStrategy() as AtmStrategy;
						if (ownerAtm != null && deltaQnt > 0)
						{
							PlaceOrder(account, instrument, tif, action, deltaQnt, pricePointMid, type, ownerAtm, TextResources.Text386());
						}
						else
						{
							order.QuantityChanged = order.Quantity + deltaQnt;
							CancelAndChangeOrders(account, new List<Order> { order }, new List<Order>());
						}
					}
					else if (!isDeltaQty)
					{
						PlaceOrder(account, instrument, tif, action, deltaQnt, pricePointMid, type, atm, TextResources.Text386());
					}
				}
				else
				{
					// A delta of zero enters no loop and passes empty lists.
					var reduceQty = -deltaQnt;
					List<Order> toBeChanged = new List<Order>();
					List<Order> toBeCanceled = new List<Order>();

					noOCOItems = actionOrders.Where(o => !HasOwnedOcoOrder(o)).OrderBy(o => o.Time).ToList();

					// Oldest first: orders that fit in the remaining reduction are cancelled and
					// the first larger one is cut. Example: reduce 4 with orders of 3 and 5
					// remaining cancels the first and lowers the second by 1.
					while (reduceQty > 0 && noOCOItems.Any())
					{
						var item = noOCOItems.FirstOrDefault();
						noOCOItems.Remove(item);
						if (item == null) continue;
						var itemQty = item.Quantity - item.Filled;
						if (itemQty <= reduceQty)
						{
							toBeCanceled.Add(item);
							reduceQty -= itemQty;
						}
						else
						{
							item.QuantityChanged = item.Quantity - reduceQty;
							reduceQty = 0;

							toBeChanged.Add(item);
						}
					}
					CancelAndChangeOrders(account, toBeChanged, toBeCanceled);
				}
			}
			else
			{
				try
				{
					PlaceOrder(account, instrument, tif, action, quantity, pricePointMid, type, atm, TextResources.Text386());
				}
				catch (System.Exception)
				{
					var defaultText = action switch
					{
						OrderAction.Sell => TextResources.Text388(),
						OrderAction.Buy => TextResources.Text387(),
						_ => action.ToString()
					};

					var message = string.Format(TextResources.Text389(), defaultText, pricePointMid, quantity);
					MessageBox.Show(message, TextResources.Text390());
				}
			}

			// Early returns above skip this.
			ClearMergeOrdersIfDone();
		}
		/// <summary>
		/// Matches when the owner ATM's display name, stripped by GetBaseStrategyName, equals the
		/// given ATM's display name.
		/// </summary>
		private bool IsOrderFromSameStrategy(Order o, AtmStrategy atm)
		{
			if (o == null || atm == null) return false;

			if (!(o.GetOwnerStrategy() is AtmStrategy atmOwner)) return false;

			return GetBaseStrategyName(atmOwner.DisplayName) == atm.DisplayName;
		}
		/// <summary>
		/// Drops trailing digits, then requires the Text391 suffix and removes it. Any name without
		/// that suffix before its digits yields an empty string.
		/// </summary>
		private string GetBaseStrategyName(string input)
		{
			if (string.IsNullOrWhiteSpace(input)) return string.Empty;

			var lastIndex = input.Length - 1;
			while (lastIndex >= 0 && char.IsDigit(input[lastIndex]))
			{
				lastIndex--;
			}

			input = input.Substring(0, lastIndex + 1);

			if (!input.EndsWith(TextResources.Text391())) return string.Empty;

			input = input.Substring(0, input.Length - TextResources.Text391().Length);

			return input;

		}
		private List<Order>? GetWorkingOrders(List<OrderAction> action)
		{
			return SelectedAccount?.Orders?.ToList()?.Where(o => action.Contains(o.OrderAction) && IsWorkingChartOrder(o))?.ToList();
		}
		/// <summary>
		/// An OCO order counts as owned when its owner strategy has a non-blank Name, or else a
		/// non-blank DisplayName; with no owner, the Text116 fallback decides.
		/// </summary>
		private bool HasOwnedOcoOrder(Order o)
		{
			if (string.IsNullOrWhiteSpace(o.Oco)) return false;

			if (string.IsNullOrWhiteSpace(o.GetOwnerStrategy()?.Name ?? TextResources.Text116()))
			{
				return !string.IsNullOrWhiteSpace(o.GetOwnerStrategy()?.DisplayName ?? TextResources.Text116());
			}
			return true;
		}
		private object GetOrderTypeLabel(Order o)
		{
			if (o == null) return string.Empty;

			string key = o.OrderTypeString;
			// Only strategy-owned OCO orders get the Text392 prefix.
			if (!string.IsNullOrWhiteSpace(o.Oco) && o.GetOwnerStrategy() != null)
			{
				key = TextResources.Text392() + key;
			}
			return key;
		}
		internal void CancelAndChangeOrders(Account account, List<Order>? toBeChanged, List<Order>? toBeCanceled)
		{
			if (!LadderTrader.Misc.Utils.IsLicenceValid()) return;

			// Sum of Quantity minus sum of remaining is the filled total of the changed orders,
			// e.g. Quantity 10 with 4 filled gives 4 for the trial check.
			var orderQuantity = toBeChanged?.Sum(o => o.Quantity) ?? 0;
			orderQuantity -= toBeChanged?.Sum(o => o.Quantity - o.Filled) ?? 0;

			if (LadderTrader.Misc.Utils._IsLicenseTrial && !CheckOrderQuantity_TrialPeriod(orderQuantity))
			{
				trialLimitHandler?.Invoke(this, EventArgs.Empty);
				return;
			}

			// Cancels are sent before changes.
			account.Cancel(toBeCanceled);
			account.Change(toBeChanged);
		}

		/// <summary>
		///  Ends the merging once the source has no working orders left.
		/// </summary>
		private void ClearMergeOrdersIfDone()
		{
			// Either side's source going empty resets both sides.
			if (MergeOrdersBuySrc != null)
			{
				if ((MergeOrdersBuySrc?.WorkingOrdersBuy ?? 0) == 0)
				{
					ResetMergeOrders();
				}
			}

			if (MergeOrdersSellSrc != null)
			{
				if ((MergeOrdersSellSrc?.WorkingOrdersSell ?? 0) == 0)
				{
					ResetMergeOrders();
				}
			}

		}

		/// <summary>
		///  Calls the view model to end the merging.
		/// </summary>
		private void ResetMergeOrders()
		{
			// Clears sources, destinations and both move modes together.
			MergeOrdersSellSrc = null;
			MergeOrdersSellDest = null;

			MergeOrdersBuySrc = null;
			MergeOrdersBuyDest = null;

			IsModeMoveOrdersSell = false;
			IsModeMoveOrdersBuy = false;
		}

		public void OP_CancelAllOrders(OrderAction action)
		{
			var account =		SelectedAccount;

			#region validation

			if (account == null)
			{
				System.Windows.MessageBox.Show(TextResources.Text379(), TextResources.Text380());
				return;
			}

			var instrument = ChartInstrument;
			if (instrument == null)
			{
				System.Windows.MessageBox.Show(TextResources.Text381(), TextResources.Text380());
				return;
			}

			#endregion

			var orderActions = new List<OrderAction>();

			// Here Buy and BuyToCover both select the buy side, unlike in OP_CreateBuyOrSellOrder.
			if (action is not OrderAction.Buy and not OrderAction.BuyToCover)
			{ orderActions.Add(OrderAction.Sell); orderActions.Add(OrderAction.SellShort); }
			else
			{ orderActions.Add(OrderAction.Buy); orderActions.Add(OrderAction.BuyToCover); }

			// An account without an orders collection gives an empty list, so nothing is
			// cancelled.
			var actionOrders = account.Orders?.ToList()?.Where(o => orderActions.Contains(o.OrderAction) && IsWorkingChartOrder(o))?.ToList() ?? new List<Order>();

			var toBeCancelled = new List<Order>();

			// Every working order on that side of the chart instrument is cancelled, including
			// strategy-owned ones. Null entries are skipped.
			while (actionOrders.Any())
			{
				var item = actionOrders.FirstOrDefault();
				actionOrders.Remove(item);

				if (item != null)
				{
					toBeCancelled.Add(item);
				}
			}
			if (toBeCancelled.Any())
			{
				account.Cancel(toBeCancelled);
			}
		}

		/// <summary>
		/// Unlike the other entries, this works across every instrument of the account, not only
		/// the chart instrument.
		/// </summary>
		public void OP_Flatten(object obj)
		{
			if (!LadderTrader.Misc.Utils.IsLicenceValid()) return;

			if (LadderTrader.Misc.Utils._IsLicenseTrial && !Check_SingleOrderOrStrategyBase_TrialPeriod())
			{
				trialLimitHandler?.Invoke(this, EventArgs.Empty);
				return;
			}

			var account =		SelectedAccount;

			if (account == null)
			{
				System.Windows.MessageBox.Show(TextResources.Text379(), TextResources.Text380());
				return;
			}

			// Instruments of market orders that carry an OCO id or have an owner strategy; one
			// instrument can appear more than once.
			var strategyOrderInstruments = SelectedAccount?.Orders?.ToList()?.Where(o => o.OrderType == OrderType.Market && (!string.IsNullOrWhiteSpace(o.Oco) || o.GetOwnerStrategy() != null)).Select(o => o.Instrument).ToList();
			// Nonzero positions are added only when their instrument is not already in the order
			// list.
			var positionInstruments = SelectedAccount?.Positions?.ToList()?.Where(p => p.Quantity != 0 && (strategyOrderInstruments == null || !strategyOrderInstruments.Contains(p.Instrument))).Select(p => p.Instrument).ToList();

			var instruments = new System.Collections.ObjectModel.Collection<Instrument>(strategyOrderInstruments ?? new List<Instrument>());
			foreach (var i in positionInstruments) instruments.Add(i);

			// All gathered instruments are flattened in a single call, and nothing happens when
			// none were found.
			if (instruments.Count > 0) account.Flatten(instruments);
		}
	}
}
